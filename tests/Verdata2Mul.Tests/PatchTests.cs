/*
 * These tests run the patcher's real entry point inside a fresh temporary client folder. Each test
 * writes small binary fixtures with Write, calls Run and compares the resulting files byte for
 * byte with Read. Run changes the process-wide current directory and console streams, and Dispose
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using PriveTra.SDK.Patch;
using Xunit;

namespace Verdata2Mul.Tests
{
	// One class, so xunit runs these one by one: the current folder is the process's.
	public class PatchTests : IDisposable
	{
		string dir = Directory.CreateTempSubdirectory("verdata").FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		// Runs the program's own start in the client folder and returns what it printed.
		string Run(params string[] args)
		{
			string old = Directory.GetCurrentDirectory();
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Directory.SetCurrentDirectory(dir);
			// Standard input is fed one newline, so a console read gets a line instead of waiting.
			Console.SetIn(new StringReader("\n"));
			Console.SetOut(output);
			try { typeof(Patch2Mul).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
			finally { Console.SetOut(console); Directory.SetCurrentDirectory(old); }
			return output.ToString();
		}

		/// <summary>
		/// BinaryWriter writes ints and longs little-endian and ASCII strings one byte per char,
		/// without a length prefix; any other part is cast to byte[].
		/// </summary>
		void Write(string name, params object[] parts)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, name))))
				foreach (object part in parts)
					if (part is int) w.Write((int)part); else if (part is long) w.Write((long)part);
					else if (part is byte) w.Write((byte)part); else if (part is string) w.Write(((string)part).ToCharArray());
					else w.Write((byte[])part);
		}

		byte[] Read(string name)
		{
			return File.ReadAllBytes(Path.Combine(dir, name));
		}

		static byte[] Ints(params int[] values)
		{
			return values.SelectMany(BitConverter.GetBytes).ToArray();
		}

		static byte[] Fill(int count, char value)
		{
			return Enumerable.Repeat((byte)value, count).ToArray();
		}

		void ArtClient()
		{
			// Index triples are offset, length, extra: (0,4,1), (4,4,2), (8,2,3) over a 10-byte
			// art.mul, so appended data starts at offset 10.
			Write("artidx.mul", 0, 4, 1, 4, 4, 2, 8, 2, 3);
			Write("art.mul", "AAAAAAAAAA");
		}

		[Fact]
		public void VerdataMulPatchesIdxMulPairsAndSkipsAbsentClientFiles()
		{
			ArtClient();
			Write("gumpidx.mul", 0, 2, 0, 2, 2, 0);
			Write("gumpart.mul", "GGGG");
			// After the count of 4 come four 20-byte entries, so the data starts at 84. NEWA sits
			// at 84, ss at 88 and gg at 90. File 8 has no client pair, and the -1 entry blanks art
			// block 2.
			Write("verdata.mul", 4, 4, 1, 84, 4, 7, 4, 2, -1, -1, 9, 8, 0, 88, 2, 0, 12, 1, 90, 2, 5, "NEWAssgg");

			string output = Run();

			Assert.Equal(Ints(0, 4, 1, 10, 4, 7, -1, -1, 9), Read("artidx.mul"));
			Assert.Equal("AAAAAAAAAANEWA", File.ReadAllText(Path.Combine(dir, "art.mul")));
			Assert.Contains("Patch 8 : Mul Not Found", output);
			Assert.Equal(Ints(0, 2, 0, 4, 2, 5), Read("gumpidx.mul"));
			Assert.Equal("GGGGgg", File.ReadAllText(Path.Combine(dir, "gumpart.mul")));
		}

		[Fact]
		public void UopPatchesIdxMulPairs()
		{
			ArtClient();
			Write("patch.uop", 0, 1L, (byte)4, 1, 4, 7, "NEWA");

			Run("patch.uop");

			// Block 1 gets the appended offset 10, length 4 and extra 7, while blocks 0 and 2 stay
			// as they were.
			Assert.Equal(Ints(0, 4, 1, 10, 4, 7, 8, 2, 3), Read("artidx.mul"));
			Assert.Equal("AAAAAAAAAANEWA", File.ReadAllText(Path.Combine(dir, "art.mul")));
		}

		[Fact]
		public void MuoPatchesHuesMapAndTiledataAndIsRefusedWithWrongHeader()
		{
			byte[] hues = new byte[3 * 708], map = new byte[4 * 196], tiledata = new byte[512 * 836 + 512 * 1188];
			Write("hues.mul", hues);
			Write("map0.mul", map);
			Write("tiledata.mul", tiledata);
			byte[] body = Ints(0x11223344).Concat(Enumerable.Range(1, 8).SelectMany(j => Fill(88, (char)j).Concat(Fill(64, 'x')))).ToArray();
			object[] entries = { "a\0b\0c\0", 4, 32, 1, 0, body.Length, body, 0x40, 2, 0, 196, Fill(196, 'M'),
				30, 1, 0, 836, Fill(836, 'L'), 30, 513, 0, 1188, Fill(1188, 'S') };

			Write("magic.muo", new object[] { 0x504F554E, 1 }.Concat(entries).ToArray());
			Write("version.muo", new object[] { 0x504F554D, 2 }.Concat(entries).ToArray());
			// Both files differ from patch.muo only in the header value or the version, and
			// neither may change any file.
			Run("magic.muo");
			Run("version.muo");
			Assert.Equal(hues, Read("hues.mul"));
			Assert.Equal(map, Read("map0.mul"));
			Assert.Equal(tiledata, Read("tiledata.mul"));

			Write("patch.muo", new object[] { 0x504F554D, 1 }.Concat(entries).ToArray());
			Run("patch.muo");
			Ints(0x11223344).CopyTo(hues, 708);
			for (int j = 1; j <= 8; j++) Fill(88, (char)j).CopyTo(hues, 712 + (j - 1) * 88);
			Fill(196, 'M').CopyTo(map, 2 * 196);
			Fill(836, 'L').CopyTo(tiledata, 836);
			// Entry 513 is past the 512 land blocks, so it lands at static block 1, offset
			// 512*836+1188.
			Fill(1188, 'S').CopyTo(tiledata, 512 * 836 + 1188);
			Assert.Equal(hues, Read("hues.mul"));
			Assert.Equal(map, Read("map0.mul"));
			Assert.Equal(tiledata, Read("tiledata.mul"));
		}

		[Fact]
		public void MissingPatchFileIsReportedAndNothingWritten()
		{
			// Without an argument or a verdata.mul the error text is printed and no file is
			// created.
			string output = Run();

			Assert.Contains("Could not find file", output);
			Assert.Empty(Directory.GetFiles(dir));
		}
	}
}
