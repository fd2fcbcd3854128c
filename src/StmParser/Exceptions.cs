using System;
using System.Numerics;

namespace StmParser
{
	public class InsufficientOperParamCount : Exception
	{
		/// <summary>
		/// count includes the operator word. Example: par {"Output"} with count 2 gives "Output
		/// needs 1 parameters, got 0".
		/// </summary>
		public InsufficientOperParamCount(Script scr, int count, string[] par)
			: base($"{par[0]} needs {count - 1} parameters, got {par.Length - 1}")
		{
		}
	}

	public class InvalidKeyCodeException : Exception
	{
		public InvalidKeyCodeException(Script scr, int code)
			: base($"Key code {code} is not in 1..254")
		{
		}
	}

	public class InvalidCompNameException : Exception
	{
		public InvalidCompNameException(Script scr, string name)
			: base($"Unknown comparison operator '{name}': use =, < or >")
		{
		}
	}

	public class InvalidComprTException : Exception
	{
		public InvalidComprTException(byte compr)
			: base($"Comparison byte {compr} is not in 1..3")
		{
		}
	}

	public class InvalidStmBlIdException : Exception
	{
		/// <summary>
		/// With count 0 the message reads "0..-1".
		/// </summary>
		public InvalidStmBlIdException(int id, int count)
			: base($"Block id {id} is not in 0..{count - 1}")
		{
		}
	}

	public class InvalidSleepLengthException : Exception
	{
		public InvalidSleepLengthException(Script scr, BigInteger length)
			: base($"Sleep length {length} is negative")
		{
		}
	}

	public class UnknownOperatorException : Exception
	{
		public UnknownOperatorException(string name)
			: base($"Unknown operator '{name}'")
		{
		}
	}

	public class BlockNotFoundException : Exception
	{
		public BlockNotFoundException(string reference)
			: base($"Block '{reference}' not found")
		{
		}
	}
}
