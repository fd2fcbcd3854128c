using System;
using System.Collections.Generic;
using System.IO;

using StmParser.MiscData;

namespace StmParser.MiscData
{
	/// <summary>
	/// The cursor position as GetCursorPos writes it.
	/// </summary>
	public struct Point
	{
		public int X;
		public int Y;
	}
}

namespace StmParser
{
	public partial class OperGetMousePos
	{
		/// <summary>
		/// Stores the cursor coordinates into the variables named X and Y.
		/// </summary>
		internal unsafe void Calc(ExecutingContext ec)
		{
			Point p;
			// Point is a sequential struct of two ints, X then Y, the layout GetCursorPos fills.
			GetCursorPos(&p);
			// Stored as double so SetVar puts the values into NumVars.
			ec.SetVar(X, (double)p.X);
			ec.SetVar(Y, (double)p.Y);
		}
	}

	/// <summary>
	/// OperMousePos with both coordinates constant.
	/// </summary>
	public class OperConstMousePos : OperStmBase
	{
		public int X, Y;

		internal void Calc(ExecutingContext ec)
		{
			OperMousePos.SetCursorPos(X, Y);
		}

		public OperConstMousePos(int x, int y)
		{
			X = x;
			Y = y;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			// Tags 3 and 0x81 after the base data are read back as case 0x381 in LoadStatement.
			bw.Write((byte)3);
			bw.Write((byte)0x81);
			bw.Write(X);
			bw.Write(Y);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			// C# evaluates arguments left to right, so X is read before Y, matching the order in
			// Save.
			return new OperConstMousePos(br.ReadInt32(), br.ReadInt32());
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// OperGetKey with a constant key code, already checked to be in 1..254.
	/// </summary>
	public class OperConstGetKey : OperStmBase
	{
		public byte KeyCode;
		public string vname;

		internal void Calc(ExecutingContext ec)
		{
			// The high bit 0x80 of GetKeyState means the key is down now.
			bool ret = (OperGetKey.GetKeyState(KeyCode) & 0x80) == 0x80;
			ec.SetVar(vname, ret ? 1.0 : 0.0);
		}

		public OperConstGetKey(byte code, string vname)
		{
			KeyCode = code;
			this.vname = vname;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)0x82);
			bw.Write(KeyCode);
			bw.Write(vname);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			return new OperConstGetKey(br.ReadByte(), br.ReadString());
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// OperGetKeyTrigger with a constant key code, already checked to be in 1..254.
	/// </summary>
	public class OperConstGetKeyTrigger : OperStmBase
	{
		public byte KeyCode;
		public string vname;

		internal void Calc(ExecutingContext ec)
		{
			// The low bit 0x01 of GetKeyState is the key's toggle state.
			bool ret = (OperGetKeyTrigger.GetKeyState(KeyCode) & 0x01) == 0x01;
			ec.SetVar(vname, ret ? 1.0 : 0.0);
		}

		public OperConstGetKeyTrigger(byte code, string vname)
		{
			KeyCode = code;
			this.vname = vname;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)0x83);
			bw.Write(KeyCode);
			bw.Write(vname);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			return new OperConstGetKeyTrigger(br.ReadByte(), br.ReadString());
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[] { Calc };
		}
	}

	/// <summary>
	/// Prints its text input through the owner's otp.
	/// </summary>
	public class OperOutput : OperStmBase
	{
		public InputSValue Text;

		internal void Calc(ExecutingContext ec)
		{
			// When otp is null, nothing is printed.
			ec.Owner.otp?.Invoke(Text.res);
		}

		public OperOutput(StmBlock sb, string[] par)
		{
			// par[0] is the operator word and par[1] the text; any further words are ignored.
			if (par.Length < 2)
				throw new InsufficientOperParamCount(sb.scr, 2, par);
			Text = new DInputSValue(par[1], sb);
		}

		protected internal OperOutput() { }

		/// <summary>
		/// A constant text becomes OperConstOutput.
		/// </summary>
		public override StmBase Optimize(List<string> nvn, List<string> svn)
		{
			// Optimize may return a different object, so Text is replaced with the result.
			Text = Text.Optimize(nvn, svn);

			if (Text is SInputSValue)
				return new OperConstOutput(Text.res);
			else return this;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)3);
			Text.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br)
		{
			OperOutput res = new OperOutput();
			res.Text = InputSValue.Load(br);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// Text's step runs first so res is current. For a constant text the step is null and
			// Run skips it.
			return new Action<ExecutingContext>[] { Text.GetCalc(), Calc };
		}
	}
}
