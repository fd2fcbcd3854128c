using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
	/// <summary>
	/// A run of statements: it starts at a label line, or after a statement that ends a block.
	/// </summary>
	public class StmBlock
	{
		public Script scr;
		public StmBlock next;
		public string file;
		public string name;
		public List<StmBase> Statements = new List<StmBase>();

		public void SaveId(BinaryWriter bw) => bw.Write(scr.Blocks.IndexOf(this));

		/// <summary>
		/// Reads a block id, where -1 is no block.
		/// </summary>
		public static StmBlock LoadId(BinaryReader br, StmBlock[] sbs)
		{
			int bl = br.ReadInt32();
			if (bl == -1)
				return null;
			if (bl < 0 || bl >= sbs.Length)
				throw new InvalidStmBlIdException(bl, sbs.Length);
			return sbs[bl];
		}
	}

	public class ExecutingContext
	{
		public Script Owner;
		public StmBlock curr;
		public StmBlock next;
		public Dictionary<string, double> NumVars = new Dictionary<string, double>();
		public Dictionary<string, string> StrVars = new Dictionary<string, string>();
		private Stack<StmBlock> returns = new Stack<StmBlock>();

		/// <summary>
		/// A number goes to NumVars and text to StrVars, each leaving the other; null leaves both.
		/// </summary>
		public void SetVar(string name, object value)
		{
			NumVars.Remove(name);
			StrVars.Remove(name);
			if (value is double d)
				NumVars[name] = d;
			else if (value is string s)
				StrVars[name] = s;
		}

		public void Push(StmBlock bl) => returns.Push(bl);

		internal StmBlock Pop() => returns.Count == 0 ? null : returns.Pop();
	}

	/// <summary>
	/// The blocks of a script file and of the files that its constant references name.
	/// </summary>
	public class Script
	{
		private const int Magic = 0x4D545300;

		public Action<string> otp;
		public Action susp_called;
		public List<StmBlock> Blocks = new List<StmBlock>();
		private int optimized;

		/// <summary>
		/// Loads a script file with the files it names, or a compiled script.
		/// </summary>
		public static Script FromFile(string path)
		{
			using (var br = new BinaryReader(File.OpenRead(path)))
				if (br.BaseStream.Length >= 4 && br.ReadInt32() == Magic)
					return Load(br);
			var res = new Script();
			res.LoadFile(Path.GetFullPath(path));
			return res;
		}

		private void LoadFile(string file)
		{
			var start = Blocks.Count;
			var bl = NewBlock(file, "");
			foreach (var line in File.ReadAllLines(file))
			{
				var par = SplitWords(line);
				if (par.Length == 0)
					continue;
				if (par[0].StartsWith("#"))
				{
					bl = bl.next = NewBlock(file, par[0]);
					continue;
				}
				var stm = NewStatement(bl, par);
				stm.bl = bl;
				stm.scr = this;
				bl.Statements.Add(stm);
				if (stm is IContextJumpOper)
				{
					var after = NewBlock(file, "");
					if (stm is ICallOper)
						bl.next = after;
					bl = after;
				}
			}
			var none = new List<string>();
			foreach (var stm in Blocks.Skip(start).SelectMany(a => a.Statements).ToList())
				if (stm is IFileRefStm refs)
					foreach (var r in refs.GetRefs())
						r.Optimize(stm.bl, none, none);
		}

		private StmBlock NewBlock(string file, string name)
		{
			var res = new StmBlock { scr = this, file = file, name = name };
			Blocks.Add(res);
			return res;
		}

		/// <summary>
		/// Words are split at spaces; a "quoted" part keeps its spaces and its quotes.
		/// </summary>
		private static string[] SplitWords(string line)
		{
			var res = new List<string>();
			var word = new StringBuilder();
			var quoted = false;
			foreach (var c in line + " ")
			{
				if (c == '"')
					quoted = !quoted;
				if (quoted || !char.IsWhiteSpace(c))
					word.Append(c);
				else if (word.Length > 0)
				{
					res.Add(word.ToString());
					word.Clear();
				}
			}
			return res.ToArray();
		}

		private static StmBase NewStatement(StmBlock bl, string[] par)
		{
			switch (par[0])
			{
				case "MousePos": return new OperMousePos(bl, par);
				case "GetKey": return new OperGetKey(bl, par);
				case "GetKeyTrigger": return new OperGetKeyTrigger(bl, par);
				case "GetMousePos": return new OperGetMousePos(bl, par);
				case "Jump": return new OperJump(bl, par);
				case "JumpIf": return new OperJumpIf(bl, par);
				case "Call": return new OperCall(bl, par);
				case "CallIf": return new OperCallIf(bl, par);
				case "Susp": return new OperSusp(bl);
				case "Return": return new OperReturn(bl);
				case "Halt": return new OperHalt(bl);
				case "Sleep": return new OperSleep(bl, par);
				case "Output": return new OperOutput(bl, par);
				default: throw new UnknownOperatorException(par[0]);
			}
		}

		/// <summary>
		/// Finds the block that a reference names from the block from; a file that is not loaded
		/// yet loads now, and is optimized if the script already is.
		/// </summary>
		public StmBlock FindBlock(string reference, StmBlock from)
		{
			var i = reference.IndexOf('#');
			var file = i == 0 ? from.file : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(from.file), i < 0 ? reference : reference.Substring(0, i)));
			var name = i < 0 ? "" : reference.Substring(i);
			if (!Blocks.Exists(a => a.file == file))
			{
				if (!File.Exists(file))
					throw new BlockNotFoundException(reference);
				LoadFile(file);
				if (optimized > 0)
					Optimize();
			}
			return Blocks.Find(a => a.file == file && a.name == name) ?? throw new BlockNotFoundException(reference);
		}

		/// <summary>
		/// Optimizes each statement not yet optimized, in order, with no variable kind known.
		/// </summary>
		public void Optimize()
		{
			var none = new List<string>();
			for (; optimized < Blocks.Count; optimized++)
			{
				var bl = Blocks[optimized];
				for (var i = 0; i < bl.Statements.Count; i++)
				{
					var stm = bl.Statements[i].Optimize(none, none);
					if (stm == null)
						bl.Statements.RemoveAt(i--);
					else
					{
						stm.bl = bl;
						stm.scr = this;
						bl.Statements[i] = stm;
					}
				}
			}
		}

		/// <summary>
		/// Runs from the first block until a block with no next link finds the call stack empty.
		/// </summary>
		public void Run()
		{
			var ec = new ExecutingContext { Owner = this, next = Blocks[0] };
			while ((ec.curr = ec.next ?? ec.Pop()) != null)
			{
				ec.next = ec.curr.next;
				foreach (var stm in ec.curr.Statements)
					foreach (var step in stm.GetCalc())
						step?.Invoke(ec);
			}
		}

		public void Save(BinaryWriter bw)
		{
			bw.Write(Magic);
			bw.Write(Blocks.Count);
			foreach (var bl in Blocks)
			{
				bw.Write(bl.file);
				bw.Write(bl.name);
			}
			foreach (var bl in Blocks)
			{
				if (bl.next == null)
					bw.Write(-1);
				else
					bl.next.SaveId(bw);
				bw.Write(bl.Statements.Count);
				foreach (var stm in bl.Statements)
					stm.Save(bw);
			}
		}

		public static Script Load(BinaryReader br)
		{
			var res = new Script();
			var sbs = new StmBlock[br.ReadInt32()];
			for (var i = 0; i < sbs.Length; i++)
				sbs[i] = res.NewBlock(br.ReadString(), br.ReadString());
			foreach (var bl in sbs)
			{
				bl.next = StmBlock.LoadId(br, sbs);
				for (var n = br.ReadInt32(); n > 0; n--)
				{
					var stm = LoadStatement(br, sbs);
					stm.bl = bl;
					stm.scr = res;
					bl.Statements.Add(stm);
				}
			}
			res.optimized = sbs.Length;
			return res;
		}

		/// <summary>
		/// Reads a statement's base data (none) and its two tag bytes, then the statement.
		/// </summary>
		private static OperStmBase LoadStatement(BinaryReader br, StmBlock[] sbs)
		{
			var group = br.ReadByte();
			var kind = br.ReadByte();
			switch (group * 256 + kind)
			{
				case 0x301: return OperMousePos.Load(br);
				case 0x302: return OperGetKey.Load(br);
				case 0x303: return OperGetKeyTrigger.Load(br);
				case 0x304: return OperGetMousePos.Load(br);
				case 0x381: return OperConstMousePos.Load(br);
				case 0x382: return OperConstGetKey.Load(br);
				case 0x383: return OperConstGetKeyTrigger.Load(br);
				case 0x401: return OperJump.Load(br, sbs);
				case 0x402: return OperJumpIf.Load(br, sbs);
				case 0x403: return OperCall.Load(br, sbs);
				case 0x404: return OperCallIf.Load(br, sbs);
				case 0x483: return OperConstCall.Load(br, sbs);
				case 0x501: return new OperSusp();
				case 0x502: return new OperReturn();
				case 0x503: return new OperHalt();
				case 0x601: return OperSleep.Load(br);
				case 0x603: return OperOutput.Load(br);
				case 0x681: return OperConstSleep.Load(br);
				case 0x683: return OperConstOutput.Load(br);
				default: throw new InvalidDataException($"Unknown statement tag {group},{kind}");
			}
		}
	}
}
