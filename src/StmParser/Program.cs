using System;
using System.IO;

namespace StmParser
{
	public static class Program
	{
		/// <summary>
		/// FILE: loads FILE (a script or a compiled one) and runs it. FILE OUT: compiles FILE into
		/// OUT instead.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				var scr = Script.FromFile(args[0]);
				scr.Optimize();
				if (args.Length > 1)
				{
					using (var bw = new BinaryWriter(File.Create(args[1])))
						scr.Save(bw);
					return 0;
				}
				scr.otp = Console.WriteLine;
				scr.susp_called = () => Console.ReadLine();
				scr.Run();
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
