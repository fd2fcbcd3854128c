using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
	/// <summary>
	/// A statement of a block. The loader and Script.Optimize set bl and scr.
	/// </summary>
	public abstract class StmBase
	{
		public StmBlock bl;
		public Script scr;

		/// <summary>
		/// Gives the statement that takes this one's place, or null to drop it.
		/// </summary>
		public virtual StmBase Optimize(List<string> nvn, List<string> svn)
		{
			return this;
		}

		public abstract IEnumerable<Action<ExecutingContext>> GetCalc();

		/// <summary>
		/// The base data that comes before a statement's tag bytes: none, as bl and scr are set by
		/// the loader.
		/// </summary>
		public virtual void Save(BinaryWriter bw)
		{
		}
	}

	public abstract class OperStmBase : StmBase
	{
		public static int NumToInt(double d) => Convert.ToInt32(d);

		public static string ObjToStr(object o) => OptExprBase.ObjToStr(o);
	}

	public interface IJumpCallOper
	{
	}

	public interface ICallOper
	{
	}

	/// <summary>
	/// A statement after which its block ends.
	/// </summary>
	public interface IContextJumpOper
	{
	}

	/// <summary>
	/// A statement whose block references name files that load with the script.
	/// </summary>
	public interface IFileRefStm
	{
		IEnumerable<StmBlockRef> GetRefs();
	}

	public enum JumpComparison : byte { equ = 1, less = 2, more = 3 }

	public enum CallComparison : byte { equ = 1, less = 2, more = 3 }
}
