/*
 * Defines script statements that move or read the mouse cursor, read key states, jump or call to
 * other blocks, suspend, return, halt, sleep and write fixed text. Each statement is built from a
 * parsed parameter array, or made empty by a protected constructor that a static Load fills from a
 * binary stream. Optimize reduces inputs that are already known to a constant variant, or removes
 * the statement, and Save writes a group byte and a kind byte after the base data. GetCalc returns
 * the run-time actions in order: the actions that evaluate inputs come first, then Calc, which
 * reads the res values those actions leave behind. Jumps only set ec.next, while calls first push
 * bl.next onto the context as the return point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

using StmParser.MiscData;
using NValue;
using ExprParser;

namespace StmParser
{
	/// <summary>
	/// Moves the system cursor to the X, Y position through the User32 SetCursorPos function.
	/// </summary>
	public class OperMousePos : OperStmBase
	{
		/// <summary>
		/// Coordinate inputs; each res is filled by its own GetCalc action, and GetCalc places
		/// those actions before Calc.
		/// </summary>
		public InputNValue X, Y;

		[DllImport("User32.dll")]
		public extern static void SetCursorPos(int x, int y);

		/// <summary>
		/// Reads X.res and Y.res as already computed, so Calc is only correct after the actions
		/// from X.GetCalc and Y.GetCalc in the same sequence.
		/// </summary>
		internal void Calc(ExecutingContext ec)
		{
			SetCursorPos(NumToInt(X.res), NumToInt(Y.res));
		}

		public OperMousePos(StmBlock sb, string[] par)
		{
			// At least three parameters are needed: par[1] and par[2] are the coordinate inputs,
			// and par[0] is not read here.
			if (par.Length < 3)
				throw new InsufficientOperParamCount(sb.scr, 3, par);
			X = new DInputNValue(par[1], sb);
			Y = new DInputNValue(par[2], sb);
		}

		/// <summary>
		/// Used by Load, which sets the fields directly instead of parsing parameters.
		/// </summary>
		protected internal OperMousePos() { }

		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			X = X.Optimize(nvn, svn);
			Y = Y.Optimize(nvn, svn);

			// When both inputs have become SInputNValue, their values are known now, so a
			// fixed-coordinate statement replaces this one.
			if ((X is SInputNValue) && (Y is SInputNValue))
				return new OperConstMousePos(NumToInt(X.res), NumToInt(Y.res));
			else return this;
		}

		/// <summary>
		/// Layout is the base data, group 3, kind 1, then X, then Y. Load starts at X, so the base
		/// data and both tag bytes must be consumed before it is called.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)1);
			X.Save(bw);
			Y.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperMousePos res = new OperMousePos();
			res.X = InputNValue.Load(br);
			res.Y = InputNValue.Load(br);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
				{X.GetCalc(),
				Y.GetCalc(),
				Calc};
		}
	}

	/// <summary>
	/// Stores 1.0 in the variable vname when bit 0x80 of GetKeyState's result is set for the given
	/// key, and 0.0 otherwise.
	/// </summary>
	public class OperGetKey : OperStmBase
	{
		public InputNValue KeyCode;
		/// <summary>
		/// Name of the numeric variable that receives the result, taken verbatim from par[2].
		/// </summary>
		public string vname;

		[DllImport("User32.dll")]
		public extern static byte GetKeyState(byte nVirtKey);

		internal void Calc(ExecutingContext ec)
		{
			int code = NumToInt(KeyCode.res);
			// Only codes 1 to 254 pass. For example 65 is accepted, while 0 or 300 throw
			// InvalidKeyCodeException before Convert.ToByte is reached.
			if (code < 1 || code > 254)
				throw new InvalidKeyCodeException(scr, code);
			// Only bit 0x80 decides the result: a return of 0x81 gives true, and 0x01 gives false.
			bool ret = (GetKeyState(Convert.ToByte(code)) & 0x80) == 0x80;
			ec.SetVar(vname, ret ? 1.0 : 0.0);
		}

		public OperGetKey(StmBlock sb, string[] par)
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(sb.scr, 3, par);
			KeyCode = new DInputNValue(par[1], sb);
			vname = par[2];
		}

		protected internal OperGetKey() { }

		/// <summary>
		/// With a constant key code, the range check runs once here. A bad constant throws during
		/// optimization, and a good one yields OperConstGetKey with the code already converted to a
		/// byte.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			KeyCode = KeyCode.Optimize(nvn, svn);

			if (KeyCode is SInputNValue)
			{
				int code = NumToInt(KeyCode.res);
				if (code < 1 || code > 254)
					throw new InvalidKeyCodeException(scr, code);
				return new OperConstGetKey(Convert.ToByte(code), vname);
			}
			else return this;
		}

		/// <summary>
		/// Layout is the base data, group 3, kind 2, the key code input, then the variable name.
		/// Load reads the last two in the same order.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)2);
			KeyCode.Save(bw);
			bw.Write(vname);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperGetKey res = new OperGetKey();
			res.KeyCode = InputNValue.Load(br);
			res.vname = br.ReadString();
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				KeyCode.GetCalc(),
				Calc
			};
		}
	}

	/// <summary>
	/// Works like OperGetKey but tests bit 0x01 of GetKeyState's result instead of 0x80.
	/// </summary>
	public class OperGetKeyTrigger : OperStmBase
	{
		public InputNValue KeyCode;
		public string vname;

		[DllImport("User32.dll")]
		public extern static byte GetKeyState(byte nVirtKey);

		internal void Calc(ExecutingContext ec)
		{
			int code = NumToInt(KeyCode.res);
			if (code < 1 || code > 254)
				throw new InvalidKeyCodeException(scr, code);
			// For example, a return of 0x81 or 0x01 gives 1.0, and 0x80 gives 0.0.
			bool ret = (GetKeyState(Convert.ToByte(code)) & 0x01) == 0x01;
			ec.SetVar(vname, ret ? 1.0 : 0.0);
		}

		public OperGetKeyTrigger(StmBlock sb, string[] par)
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(sb.scr, 3, par);
			KeyCode = new DInputNValue(par[1], sb);
			vname = par[2];
		}

		protected internal OperGetKeyTrigger() { }

		/// <summary>
		/// Same folding as OperGetKey: a constant code is checked here and replaced by
		/// OperConstGetKeyTrigger.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			KeyCode = KeyCode.Optimize(nvn, svn);

			if (KeyCode is SInputNValue)
			{
				int code = NumToInt(KeyCode.res);
				if (code < 1 || code > 254)
					throw new InvalidKeyCodeException(scr, code);
				return new OperConstGetKeyTrigger(Convert.ToByte(code), vname);
			}
			else return this;
		}

		/// <summary>
		/// Differs from OperGetKey's layout only in kind byte 3.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)3);
			KeyCode.Save(bw);
			bw.Write(vname);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperGetKeyTrigger res = new OperGetKeyTrigger();
			res.KeyCode = InputNValue.Load(br);
			res.vname = br.ReadString();
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				KeyCode.GetCalc(),
				Calc
			};
		}
	}

	public partial class OperGetMousePos : OperStmBase
	{
		/// <summary>
		/// X and Y are variable names copied verbatim from the parameters, not input expressions,
		/// so there is nothing to evaluate or optimize.
		/// </summary>
		public string X;
		public string Y;
		
		[DllImport("User32.dll")]
		public unsafe extern static void GetCursorPos(Point* p);

		public OperGetMousePos(StmBlock sb, string[] par)
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(sb.scr, 3, par);
			X = par[1];
			Y = par[2];
		}

		protected internal OperGetMousePos() { }

		/// <summary>
		/// Layout is the base data, group 3, kind 4, then both names as strings.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)4);
			bw.Write(X);
			bw.Write(Y);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperGetMousePos res = new OperGetMousePos();
			res.X = br.ReadString();
			res.Y = br.ReadString();
			return res;
		}

		/// <summary>
		/// Returns a single action because there are no input values to evaluate first.
		/// </summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Unconditional jump: sets ec.next to the block that CalledBlock resolves to.
	/// </summary>
	public class OperJump : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		public StmBlockRef CalledBlock;

		/// <summary>
		/// GetBlock resolves against the current block. It runs after CalledBlock's own GetCalc
		/// action, which GetCalc puts first.
		/// </summary>
		internal void Calc(ExecutingContext ec)
		{
			ec.next = CalledBlock.GetBlock(ec.curr);
		}

		public IEnumerable<StmBlockRef> GetRefs() { return new StmBlockRef[] { CalledBlock }; }

		public OperJump(StmBlock sb, string[] par)
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(sb.scr, 2, par);
			// The target is a string input, so it is wrapped in a dynamic reference that is
			// resolved while the script runs.
			CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1], sb));
		}
		public OperJump(StmBlockRef CalledBlock) => this.CalledBlock = CalledBlock;

		protected internal OperJump() { }

		/// <summary>
		/// When the reference becomes static, the owning block's next is set to the target and null
		/// is returned instead of a statement, so the jump then rests on bl.next alone.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			CalledBlock = CalledBlock.Optimize(bl, nvn, svn);

			if (CalledBlock is StaticStmBlockRef c)
			{
				bl.next = c.Block;
				return null;
			}
			else return this;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)1);
			CalledBlock.Save(bw);
		}

		/// <summary>
		/// sbs is the array of loaded blocks, which StmBlockRef.Load uses to turn saved ids into
		/// blocks.
		/// </summary>
		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperJump res = new OperJump();
			res.CalledBlock = StmBlockRef.Load(br, sbs);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { CalledBlock.GetCalc(), Calc };
		}
	}

	/// <summary>
	/// Conditional jump: compares two expressions and sets ec.next to CalledBlock1 when the
	/// comparison holds, otherwise to CalledBlock2.
	/// </summary>
	public class OperJumpIf : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		public OptExprWrapper FirstExpr;
		public OptExprWrapper SecondExpr;
		public JumpComparison compr;
		public StmBlockRef CalledBlock1;
		public StmBlockRef CalledBlock2;

		public const JumpComparison CompEqual = JumpComparison.equ, less = JumpComparison.less, more = JumpComparison.more;

		internal void Calc(ExecutingContext ec)
		{
			// Both expressions are evaluated inside Calc against the current numeric and string
			// variables, not through separate GetCalc actions.
			object o1 = FirstExpr.Calc(ec.NumVars, ec.StrVars);
			object o2 = SecondExpr.Calc(ec.NumVars, ec.StrVars);
			ec.next = comp_obj(o1, o2) ? CalledBlock1.GetBlock(ec.curr) : CalledBlock2.GetBlock(ec.curr);
		}

		public IEnumerable<StmBlockRef> GetRefs() { return new StmBlockRef[] { CalledBlock1, CalledBlock2 }; }

		public OperJumpIf(StmBlock sb, string[] par)
		{
			// Parameter layout: par[1] is the first expression, par[2] the operator, par[3] the
			// second expression, par[4] the target when true and par[5] the target when false.
			if (par.Length < 6)
				throw new InsufficientOperParamCount(sb.scr, 6, par);
			// The operator must be exactly one of the characters =, < or >. For example "<=" fails
			// the length check and "!" reaches the default case; both throw.
			if (par[2].Length != 1)
				throw new InvalidCompNameException(sb.scr, par[2]);
			switch (par[2][0])
			{
				case '=':
					compr = JumpComparison.equ;
					break;
				case '<':
					compr = JumpComparison.less;
					break;
				case '>':
					compr = JumpComparison.more;
					break;
				default:
					throw new InvalidCompNameException(sb.scr, par[2]);
			}
			FirstExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
			SecondExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
			CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4], sb));
			CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5], sb));
		}

		protected internal OperJumpIf() { }

		/// <summary>
		/// Compares numerically only when both values are doubles; otherwise both sides go through
		/// ObjToStr and are compared as strings with CompareTo. For example, 2.0 &lt; 10.0 is true
		/// numerically, but if either side is not a double, the two strings are compared instead.
		/// </summary>
		internal bool comp_obj(object o1, object o2)
		{
			bool res = false;
			if (o1 is double && o2 is double)
				switch (compr)
				{
					case JumpComparison.equ:
						// Equality also holds when both sides are NaN, which plain == would
						// reject.
						res = ((double)o1 == (double)o2) || ((double.IsNaN((double)o1)) && (double.IsNaN((double)o2)));
						break;
					case JumpComparison.less:
						res = ((double)o1 < (double)o2);
						break;
					case JumpComparison.more:
						res = ((double)o1 > (double)o2);
						break;
				}
			else switch (compr)
				{
					case JumpComparison.equ:
						res = ObjToStr(o1) == ObjToStr(o2);
						break;
					case JumpComparison.less:
						res = ObjToStr(o1).CompareTo(ObjToStr(o2)) < 0;
						break;
					case JumpComparison.more:
						res = ObjToStr(o1).CompareTo(ObjToStr(o2)) > 0;
						break;
				}
			return res;
		}

		/// <summary>
		/// The expressions are optimized in place. If both become literals, the branch is chosen
		/// now and becomes an OperJump that receives bl and scr, so that its own Optimize can set
		/// bl.next and may return null.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			FirstExpr.Optimize(nvn, svn);
			SecondExpr.Optimize(nvn, svn);

			if ((FirstExpr.GetMain() is IOptLiteralExpr le1) && (SecondExpr.GetMain() is IOptLiteralExpr le2))
				return new OperJump(comp_obj(le1.GetRes(), le2.GetRes()) ? CalledBlock1 : CalledBlock2) { bl = bl, scr = scr }.Optimize(nvn, svn);
			else
			{
				CalledBlock1 = CalledBlock1.Optimize(bl, nvn, svn);
				CalledBlock2 = CalledBlock2.Optimize(bl, nvn, svn);
				return this;
			}
		}

		/// <summary>
		/// Layout is the base data, group 4, kind 2, FirstExpr, the comparison byte, SecondExpr,
		/// then both targets. Load maps the bytes 1, 2 and 3 back to equ, less and more, so a round
		/// trip needs those enum values to be 1, 2 and 3.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)2);
			FirstExpr.Save(bw);
			bw.Write((byte)compr);
			SecondExpr.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperJumpIf res = new OperJumpIf();
			res.FirstExpr = OptExprWrapper.Load(br);
			byte cmprT = br.ReadByte();
			switch (cmprT)
			{
				case 1:
					res.compr = JumpComparison.equ;
					break;
				case 2:
					res.compr = JumpComparison.less;
					break;
				case 3:
					res.compr = JumpComparison.more;
					break;
				default:
					// Any other comparison byte is rejected rather than loaded as an undefined
					// comparison.
					throw new InvalidComprTException(cmprT);
			}
			res.SecondExpr = OptExprWrapper.Load(br);
			res.CalledBlock1 = StmBlockRef.Load(br, sbs);
			res.CalledBlock2 = StmBlockRef.Load(br, sbs);
			return res;
		}

		/// <summary>
		/// Both targets' actions run before Calc whatever the outcome, so both dynamic target names
		/// are evaluated each time.
		/// </summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]{
				CalledBlock1.GetCalc(), CalledBlock2.GetCalc(),
				Calc};
		}
	}

	/// <summary>
	/// Call to a block fixed in advance: pushes the owning block's next as the return point, then
	/// continues at CalledBlock.
	/// </summary>
	public class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		public StmBlock CalledBlock;

		internal void Calc(ExecutingContext ec)
		{
			ec.Push(bl.next);
			ec.next = CalledBlock;
		}

		/// <summary>
		/// The fixed block is wrapped in a StaticStmBlockRef so that GetRefs returns references of
		/// the same kind as the other jump and call statements.
		/// </summary>
		public IEnumerable<StmBlockRef> GetRefs() { return new StmBlockRef[] { new StaticStmBlockRef(CalledBlock) }; }

		public OperConstCall(StmBlock CalledBlock) => this.CalledBlock = CalledBlock;

		protected internal OperConstCall() { }

		/// <summary>
		/// Kind 0x83 is OperCall's kind 3 with bit 0x80 set, matching OperConstSleep's 0x81 against
		/// OperSleep's 1. Only the block id follows.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)0x83);
			CalledBlock.SaveId(bw);
		}

		/// <summary>
		/// An id of -1 leaves CalledBlock null, and any other id outside the array throws. For
		/// example, with 5 blocks, 4 is accepted while 5 and -2 throw InvalidStmBlIdException.
		/// </summary>
		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperConstCall res = new OperConstCall();
			int bl = br.ReadInt32();
			if (bl != -1)
				if (bl < 0 || bl >= sbs.Length)
					throw new InvalidStmBlIdException(bl, sbs.Length);
				else res.CalledBlock = sbs[bl];
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Call whose target is given as a string input and resolved at run time.
	/// </summary>
	public class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		public StmBlockRef CalledBlock;

		internal void Calc(ExecutingContext ec)
		{
			// The return point is pushed before the target is chosen, so the callee returns to the
			// block that follows the owning block.
			ec.Push(bl.next);
			ec.next = CalledBlock.GetBlock(ec.curr);
		}

		public IEnumerable<StmBlockRef> GetRefs() { return new StmBlockRef[] { CalledBlock }; }

		public OperCall(StmBlock sb, string[] par)
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(sb.scr, 2, par);
			CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1], sb));
		}
		public OperCall(StmBlockRef CalledBlock) => this.CalledBlock = CalledBlock;

		protected internal OperCall() { }

		/// <summary>
		/// A reference that becomes static turns the statement into OperConstCall, which skips
		/// run-time resolution.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			CalledBlock = CalledBlock.Optimize(bl, nvn, svn);

			if (CalledBlock is StaticStmBlockRef c)
				return new OperConstCall(c.Block);
			else return this;
		}

		/// <summary>
		/// Layout is the base data, group 4, kind 3, then the reference.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)3);
			CalledBlock.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperCall res = new OperCall();
			res.CalledBlock = StmBlockRef.Load(br, sbs);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { CalledBlock.GetCalc(), Calc };
		}
	}

	/// <summary>
	/// Conditional call: pushes the return point, then continues at CalledBlock1 or CalledBlock2
	/// according to the comparison.
	/// </summary>
	public class OperCallIf : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
	{
		public OptExprWrapper FirstExpr;
		public OptExprWrapper SecondExpr;
		public CallComparison compr;
		public StmBlockRef CalledBlock1;
		public StmBlockRef CalledBlock2;

		public const CallComparison CompEqual = CallComparison.equ, less = CallComparison.less, more = CallComparison.more;

		internal void Calc(ExecutingContext ec)
		{
			// The push happens before either branch is chosen, so both branches return to the same
			// block.
			ec.Push(bl.next);
			object o1 = FirstExpr.Calc(ec.NumVars, ec.StrVars);
			object o2 = SecondExpr.Calc(ec.NumVars, ec.StrVars);
			ec.next = comp_obj(o1, o2) ? CalledBlock1.GetBlock(ec.curr) : CalledBlock2.GetBlock(ec.curr);
		}

		public IEnumerable<StmBlockRef> GetRefs() { return new StmBlockRef[] { CalledBlock1, CalledBlock2 }; }

		/// <summary>
		/// Same parameter layout and operator check as OperJumpIf.
		/// </summary>
		public OperCallIf(StmBlock sb, string[] par)
		{
			if (par.Length < 6)
				throw new InsufficientOperParamCount(sb.scr, 6, par);
			if (par[2].Length != 1)
				throw new InvalidCompNameException(sb.scr, par[2]);
			switch (par[2][0])
			{
				case '=':
					compr = CallComparison.equ;
					break;
				case '<':
					compr = CallComparison.less;
					break;
				case '>':
					compr = CallComparison.more;
					break;
				default:
					throw new InvalidCompNameException(sb.scr, par[2]);
			}
			FirstExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
			SecondExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
			CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4], sb));
			CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5], sb));
		}

		protected internal OperCallIf() { }

		/// <summary>
		/// Same rules as OperJumpIf's comparison, except that NaN is equal to nothing here, NaN
		/// included.
		/// </summary>
		internal bool comp_obj(object o1, object o2)
		{
			bool res = false;
			if (o1 is double && o2 is double)
				switch (compr)
				{
					case CallComparison.equ:
						res = ((double)o1 == (double)o2);
						break;
					case CallComparison.less:
						res = ((double)o1 < (double)o2);
						break;
					case CallComparison.more:
						res = ((double)o1 > (double)o2);
						break;
				}
			else switch (compr)
				{
					case CallComparison.equ:
						res = ObjToStr(o1) == ObjToStr(o2);
						break;
					case CallComparison.less:
						res = ObjToStr(o1).CompareTo(ObjToStr(o2)) < 0;
						break;
					case CallComparison.more:
						res = ObjToStr(o1).CompareTo(ObjToStr(o2)) > 0;
						break;
				}
			return res;
		}

		/// <summary>
		/// Literal comparisons are decided here and become an OperCall with bl and scr copied;
		/// otherwise both references are optimized and the statement is kept.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			FirstExpr.Optimize(nvn, svn);
			SecondExpr.Optimize(nvn, svn);

			if ((FirstExpr.GetMain() is IOptLiteralExpr le1) && (SecondExpr.GetMain() is IOptLiteralExpr le2))
				return new OperCall(comp_obj(le1.GetRes(), le2.GetRes()) ? CalledBlock1 : CalledBlock2) { bl = bl, scr = scr }.Optimize(nvn, svn);
			else
			{
				CalledBlock1 = CalledBlock1.Optimize(bl, nvn, svn);
				CalledBlock2 = CalledBlock2.Optimize(bl, nvn, svn);
				return this;
			}
		}

		/// <summary>
		/// Same layout as OperJumpIf apart from kind 4, and Load applies the same 1, 2, 3
		/// comparison mapping.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)4);
			FirstExpr.Save(bw);
			bw.Write((byte)compr);
			SecondExpr.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperCallIf res = new OperCallIf();
			res.FirstExpr = OptExprWrapper.Load(br);
			byte cmprT = br.ReadByte();
			switch (cmprT)
			{
				case 1:
					res.compr = CallComparison.equ;
					break;
				case 2:
					res.compr = CallComparison.less;
					break;
				case 3:
					res.compr = CallComparison.more;
					break;
				default:
					throw new InvalidComprTException(cmprT);
			}
			res.SecondExpr = OptExprWrapper.Load(br);
			res.CalledBlock1 = StmBlockRef.Load(br, sbs);
			res.CalledBlock2 = StmBlockRef.Load(br, sbs);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]{
				CalledBlock1.GetCalc(), CalledBlock2.GetCalc(),
				Calc};
		}
	}

	/// <summary>
	/// Pauses the script: calls the owner's susp_called callback when one is set, and otherwise
	/// suspends the current thread.
	/// </summary>
	public class OperSusp : OperStmBase
	{
		internal static void Calc(ExecutingContext ec)
		{
			if (ec.Owner.susp_called == null)
			{
				Thread.CurrentThread.Suspend();
			}
			else ec.Owner.susp_called();
		}

		/// <summary>
		/// Takes the owning block and copies its scr, since this statement has no parameters to
		/// parse.
		/// </summary>
		public OperSusp(StmBlock bl)
		{
			this.bl = bl;
			scr = bl.scr;
		}

		protected internal OperSusp() { }

		/// <summary>
		/// Only the tags are written, with group 5 and kind 1.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)1);
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Produces no run-time actions; its Optimize returns null instead of a statement.
	/// </summary>
	public class OperReturn : OperStmBase, IContextJumpOper
	{
		public OperReturn(StmBlock bl)
		{
			this.bl = bl;
			scr = bl.scr;
		}

		protected internal OperReturn() { }

		/// <summary>
		/// Only the tags are written, with group 5 and kind 2.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)2);
		}

		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			return null;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[0];
		}
	}

	/// <summary>
	/// Ends the whole process with exit code 0 through Environment.Exit, not just the script.
	/// </summary>
	public class OperHalt : OperStmBase, IContextJumpOper
	{
		internal static void Calc(ExecutingContext ec)
		{
			Environment.Exit(0);
		}

		public OperHalt(StmBlock bl)
		{
			this.bl = bl;
			scr = bl.scr;
		}

		protected internal OperHalt() { }

		/// <summary>
		/// Only the tags are written, with group 5 and kind 3.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)3);
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Sleep with a length fixed during optimization.
	/// </summary>
	public class OperConstSleep : OperStmBase
	{
		public int Milliseconds;

		internal void Calc(ExecutingContext ec)
		{
			Thread.Sleep(Milliseconds);
		}

		public OperConstSleep(int milliseconds) => this.Milliseconds = milliseconds;

		protected internal OperConstSleep() { }

		/// <summary>
		/// Layout is the base data, group 6, kind 0x81, then the length as a 32-bit integer.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)0x81);
			bw.Write(Milliseconds);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperConstSleep res = new OperConstSleep();
			res.Milliseconds = br.ReadInt32();
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Passes a fixed text to the owner's otp callback when one is set; otherwise it does nothing.
	/// </summary>
	public class OperConstOutput : OperStmBase
	{
		public string Text;

		internal void Calc(ExecutingContext ec)
		{
			ec.Owner.otp?.Invoke(Text);
		}

		public OperConstOutput(string text) => this.Text = text;

		protected internal OperConstOutput() { }

		/// <summary>
		/// Layout is the base data, group 6, kind 0x83, then the text as a string.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)0x83);
			bw.Write(Text);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperConstOutput res = new OperConstOutput();
			res.Text = br.ReadString();
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Sleeps for a number of milliseconds taken from an input evaluated at run time.
	/// </summary>
	public class OperSleep : OperStmBase
	{
		public InputNValue Milliseconds;

		internal void Calc(ExecutingContext ec)
		{
			int length = NumToInt(Milliseconds.res);
			// A negative length throws with the owner attached; zero is allowed and is passed to
			// Thread.Sleep as is.
			if (length < 0)
				throw new InvalidSleepLengthException(ec.Owner, length);
			Thread.Sleep(length);
		}

		public OperSleep(StmBlock sb, string[] par)
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(sb.scr, 2, par);
			Milliseconds = new DInputNValue(par[1], sb);
		}

		protected internal OperSleep() { }

		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			Milliseconds = Milliseconds.Optimize(nvn, svn);

			if (Milliseconds is SInputNValue)
			{
				int length = NumToInt(Milliseconds.res);
				// The same check runs at optimization time, when no execution context exists, so
				// null is passed as the owner.
				if (length < 0)
					throw new InvalidSleepLengthException(null, length);
				else return new OperConstSleep(length);
			}
			else return this;
		}

		/// <summary>
		/// Layout is the base data, group 6, kind 1, then the input.
		/// </summary>
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)1);
			Milliseconds.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperSleep res = new OperSleep();
			res.Milliseconds = InputNValue.Load(br);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// The input's action must come first so that Calc reads a freshly computed
			// Milliseconds.res.
			return new Action<ExecutingContext>[] { Milliseconds.GetCalc(), Calc };
		}
	}


}
