/*
 * The library's example: Example.exe FILE PFX [TIMESTAMP-URL]. Reads the PFX password from the
 * first line of standard input and signs FILE with the PFX's certificate, timestamping the
 * signature when a URL is given.
 */
using System;
using System.Security;
using SignToolLibrary;

namespace Example
{
	static class Program
	{
		static int Main(string[] args)
		{
			try
			{
				var password = new SecureString();
				foreach (char c in Console.ReadLine() ?? "")
				{
					password.AppendChar(c);
				}

				if (args.Length > 2)
				{
					Native.Sign(args[0], args[1], password, new Uri(args[2]));
				}
				else
				{
					Native.Sign(args[0], args[1], password);
				}

				Console.WriteLine(args[0] + " was signed.");
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
