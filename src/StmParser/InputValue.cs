using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using StmParser;

namespace NValue
{
	/// <summary>
	/// A number input of a statement: res holds its value once the action of GetCalc has run.
	/// </summary>
	public abstract class InputNValue
	{
		public double res;

		public abstract Action<ExecutingContext> GetCalc();
		public abstract InputNValue Optimize(List<string> nvn, List<string> svn);
		public abstract void Save(BinaryWriter bw);

		public static InputNValue Load(BinaryReader br)
		{
			// Tag 0 means an expression follows; Save writes 1 for a constant, and any nonzero tag
			// reads a constant.
			if (br.ReadByte() == 0)
				return new DInputNValue(OptExprWrapper.Load(br));
			return new SInputNValue(br.ReadDouble());
		}
	}

	/// <summary>
	/// A constant number: it needs no action.
	/// </summary>
	public class SInputNValue : InputNValue
	{
		public SInputNValue(double res) => this.res = res;

		/// <summary>
		/// Null means no step; Run skips null steps through ?.Invoke.
		/// </summary>
		public override Action<ExecutingContext> GetCalc() => null;

		public override InputNValue Optimize(List<string> nvn, List<string> svn) => this;

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write(res);
		}
	}

	/// <summary>
	/// A number worked out from an expression over the script's variables.
	/// </summary>
	public class DInputNValue : InputNValue
	{
		public OptExprWrapper Value;

		public DInputNValue(string text, StmBlock bl)
			: this(OptExprWrapper.FromExpr(Expr.FromString(text), a => OptExprBase.AsDefinitelyNumExpr(a, null)))
		{
		}

		public DInputNValue(OptExprWrapper Value) => this.Value = Value;

		/// <summary>
		/// res is refreshed each time the action runs, from the context's current variables.
		/// </summary>
		public override Action<ExecutingContext> GetCalc() => ec => res = OptExprBase.ObjToNum(Value.Calc(ec.NumVars, ec.StrVars));

		public override InputNValue Optimize(List<string> nvn, List<string> svn)
		{
			Value.Optimize(nvn, svn);
			// An expression that optimizes to a literal becomes a constant, so it needs no step at
			// run time.
			if (Value.GetMain() is IOptLiteralExpr l)
				return new SInputNValue(OptExprBase.ObjToNum(l.GetRes()));
			return this;
		}

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)0);
			Value.Save(bw);
		}
	}
}

namespace StmParser
{
	/// <summary>
	/// A text input of a statement: res holds its value once the action of GetCalc has run.
	/// </summary>
	public abstract class InputSValue
	{
		public string res;

		public abstract Action<ExecutingContext> GetCalc();
		public abstract InputSValue Optimize(List<string> nvn, List<string> svn);
		public abstract void Save(BinaryWriter bw);

		public static InputSValue Load(BinaryReader br)
		{
			// Same tags as for number inputs: 0 is an expression and anything else a constant.
			if (br.ReadByte() == 0)
				return new DInputSValue(OptExprWrapper.Load(br));
			return new SInputSValue(br.ReadString());
		}
	}

	public class SInputSValue : InputSValue
	{
		public SInputSValue(string res) => this.res = res;

		public override Action<ExecutingContext> GetCalc() => null;

		public override InputSValue Optimize(List<string> nvn, List<string> svn) => this;

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write(res);
		}
	}

	public class DInputSValue : InputSValue
	{
		public OptExprWrapper Value;

		public DInputSValue(string text, StmBlock bl)
			: this(OptExprWrapper.FromExpr(Expr.FromString(text), OptExprBase.AsStrExpr))
		{
		}

		public DInputSValue(OptExprWrapper Value) => this.Value = Value;

		public override Action<ExecutingContext> GetCalc() => ec => res = OptExprBase.ObjToStr(Value.Calc(ec.NumVars, ec.StrVars));

		public override InputSValue Optimize(List<string> nvn, List<string> svn)
		{
			Value.Optimize(nvn, svn);
			if (Value.GetMain() is IOptLiteralExpr l)
				return new SInputSValue(OptExprBase.ObjToStr(l.GetRes()));
			return this;
		}

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)0);
			Value.Save(bw);
		}
	}
}
