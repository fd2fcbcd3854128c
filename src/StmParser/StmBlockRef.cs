using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
	/// <summary>
	/// The target of a jump or a call: "#label" in the current file, "file" (its first block) or
	/// "file#label", the file named relative to the current file's folder.
	/// </summary>
	public abstract class StmBlockRef
	{
		public abstract StmBlock GetBlock(StmBlock curr);
		public abstract StmBlockRef Optimize(StmBlock bl, List<string> nvn, List<string> svn);
		public abstract Action<ExecutingContext> GetCalc();
		public abstract void Save(BinaryWriter bw);

		public static StmBlockRef Load(BinaryReader br, StmBlock[] sbs)
		{
			if (br.ReadByte() == 0)
				return new DynamicStmBlockRef(InputSValue.Load(br));
			return new StaticStmBlockRef(StmBlock.LoadId(br, sbs));
		}
	}

	/// <summary>
	/// A reference worked out at run time from a text input.
	/// </summary>
	public class DynamicStmBlockRef : StmBlockRef
	{
		public InputSValue Value;

		public DynamicStmBlockRef(InputSValue Value) => this.Value = Value;

		public override StmBlock GetBlock(StmBlock curr) => curr.scr.FindBlock(Value.res, curr);

		/// <summary>
		/// A constant reference is found now, and becomes a static one.
		/// </summary>
		public override StmBlockRef Optimize(StmBlock bl, List<string> nvn, List<string> svn)
		{
			Value = Value.Optimize(nvn, svn);
			if (Value is SInputSValue)
				return new StaticStmBlockRef(bl.scr.FindBlock(Value.res, bl));
			return this;
		}

		public override Action<ExecutingContext> GetCalc() => Value.GetCalc();

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)0);
			Value.Save(bw);
		}
	}

	public class StaticStmBlockRef : StmBlockRef
	{
		public StmBlock Block;

		public StaticStmBlockRef(StmBlock Block) => this.Block = Block;

		public override StmBlock GetBlock(StmBlock curr) => Block;

		public override StmBlockRef Optimize(StmBlock bl, List<string> nvn, List<string> svn) => this;

		public override Action<ExecutingContext> GetCalc() => null;

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			Block.SaveId(bw);
		}
	}
}
