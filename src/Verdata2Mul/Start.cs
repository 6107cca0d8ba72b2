/*
 * Reads an optional patch file path, infers its format from the extension, and runs the patch,
 * then waits for Enter.
 */
using System;
using PriveTra.SDK.Patch;

namespace Verdata2Mul

{
	class Start
	{
		[STAThread]
		static void Main(string[] args)			
		{	
			PatchFormat format = PatchFormat.MUL;			
			string file = "verdata.mul";

			// With no argument, verdata.mul is patched as MUL; an unrecognised extension also
			// stays MUL.
			if (args.Length == 1)
			{
				file = args[0];
				if (file.EndsWith(".mul")) format = PatchFormat.MUL;				
				if (file.EndsWith(".uop")) format = PatchFormat.UOP;
				if (file.EndsWith(".muo")) format = PatchFormat.MUO;
			}

			Console.WriteLine("Verdata2Mul 0.8 Beta by Valvolia");
			Patch2Mul.Patch(format, file);
			Console.WriteLine("Press <ENTER> for close the program");
			Console.ReadLine();
		}
	}
}
