/*
 * Applies a patch container to the game data files in the current directory. Patch picks one of
 * three readers by format, and each reader loads every record into a table keyed by "file ~ index"
 * plus a list of the distinct file ids it saw. It then hands the same open patch reader to a
 * writer per file id. Each writer seeks the patch stream to absolute offsets, so the writers do
 * not depend on each other's read position. Index-backed files get new data appended and their
 * index rewritten; hues, map and tiledata are overwritten in place.
 */
using System;
using System.Collections;
using System.IO;

namespace PriveTra.SDK.Patch
{
	/// <summary>
	/// Layout of the patch container, which decides which reader Patch uses.
	/// </summary>
	public enum PatchFormat
	{
		MUL,
		UOP,
		MUO,
	}

    /// <summary>
    /// One patch record: target file id, record index within that file, offset of its data in the
    /// patch stream, data length, and a value copied into index records as-is.
    /// </summary>
    public struct Entry5D
    {
        public int File;
        public int Index;
		/// <summary>
		/// Absolute offset of the record's data in the patch stream; the writers seek here before
		/// reading.
		/// </summary>
		public int Lookup;
        public int Length;
        public int Extra;
    }

	public class Patch2Mul
	{
		/// <summary>
		/// Any exception from a reader is printed and reported as false, and an unknown format also
		/// gives false.
		/// </summary>
		public static bool Patch(PatchFormat format, string file)
		{
			try
			{
				if (format == PatchFormat.MUL) return PatchMUL(file);
				if (format == PatchFormat.UOP) return PatchUOP(file);
				if (format == PatchFormat.MUO) return PatchMUO(file);
				return false;
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return false;
			}
		}
		private static bool PatchMUL(string file)
		{
			try
			{
				using(BinaryReader Patch = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					// PatchedFile keeps the distinct file ids in first-seen order, which is the
					// order the writers run; PatchedBlocks maps "file ~ index" to its record.
					ArrayList PatchedFile   = new ArrayList();
					Hashtable PatchedBlocks = new Hashtable();

					// MUL layout: an Int32 record count, then five Int32 fields per record, with
					// the data stored elsewhere in the file at Lookup.
					Entry5D[] b = new Entry5D[Patch.ReadInt32()];

					for (int i = 0; i < b.Length; i++)
					{
						b[i].File   = Patch.ReadInt32();
						b[i].Index  = Patch.ReadInt32();
						b[i].Lookup = Patch.ReadInt32();
						b[i].Length = Patch.ReadInt32();
						b[i].Extra  = Patch.ReadInt32();

						// A later record with the same file and index replaces the earlier one, so
						// the last one wins.
						PatchedBlocks[string.Format("{0} ~ {1}", b[i].File, b[i].Index)] = b[i];
                        
						if (!PatchedFile.Contains(b[i].File)) PatchedFile.Add(b[i].File);

						// Progress is rewritten on one console line with \r, and Math.Max keeps
						// the divisor at least 1 for a single record.
						if ((i & 1000) == 0) Console.Write("\rLoading " + file + "\t{0}%", (i * 100) / Math.Max(1, b.Length - 1));
					}

					Console.WriteLine("\rLoading " + file + "\tDONE");

					// File ids without a writer below are skipped silently.
					for (int i = 0; i < PatchedFile.Count; i++)
					{
						int fileId = (int)PatchedFile[i];
						
						if (fileId == 2 || fileId == 4 || fileId == 6 || fileId == 8 || 
							fileId == 10 || fileId == 12 || fileId == 14 || fileId == 16) 
						{ 
							PatchStandart(PatchedBlocks, Patch, fileId); 
						}
						if (fileId == 32)
						{ 
							PatchHues(PatchedBlocks, Patch);
						}
						if (fileId == 0)
						{
							PatchMap(PatchedBlocks, Patch);
						}
						if (fileId == 30)
						{
							PatchTiledata(PatchedBlocks, Patch);
						}
					}
					return true;
				}
			}			
			catch (Exception e)
			{
                Console.WriteLine(e);
				return false;
			} 			
		}
		private static bool PatchUOP(string file)
		{
			try
			{
				using(BinaryReader Patch = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read)))
				{
					// The leading Int32 is skipped unread.
					Patch.ReadInt32();

					ArrayList PatchedFile   = new ArrayList();
					Hashtable PatchedBlocks = new Hashtable();

					// UOP layout: an Int64 count, then per record a byte file id, Int32 index,
					// length and extra, followed directly by the data bytes.
					Entry5D[] b = new Entry5D[Patch.ReadInt64()];

					for (int i = 0; i < b.Length; i++)
					{
						b[i].File  = Patch.ReadByte();
						b[i].Index = Patch.ReadInt32();
						b[i].Length = Patch.ReadInt32();
						b[i].Extra = Patch.ReadInt32();
						// The data begins right after the header fields, so its current position
						// becomes Lookup.
						b[i].Lookup = (int)Patch.BaseStream.Position;

						// Skipping Length bytes lands on the next record header; a negative length
						// means no data follows.
						if (b[i].Length >= 0) Patch.BaseStream.Position += b[i].Length;

						PatchedBlocks[string.Format("{0} ~ {1}", b[i].File, b[i].Index)] = b[i];
                        
						if (!PatchedFile.Contains(b[i].File)) PatchedFile.Add(b[i].File);
						
						if ((i & 1000) == 0) Console.Write("\rLoading " + file + "\t{0}%", (i * 100) / Math.Max(1, b.Length - 1));
					}

					Console.WriteLine("\rLoading " + file + "\tDONE");

					for (int i = 0; i < PatchedFile.Count; i++)
					{
                        int fileId = (int)PatchedFile[i];
						
						if (fileId == 2 || fileId == 4 || fileId == 6 || fileId == 8 || 
							fileId == 10 || fileId == 12 || fileId == 14 || fileId == 16) 
						{ 
							PatchStandart(PatchedBlocks, Patch, fileId); 
						}
						if (fileId == 32)
						{ 
							PatchHues(PatchedBlocks, Patch);
						}
						if (fileId == 0)
						{
							PatchMap(PatchedBlocks, Patch);
						}
						if (fileId == 30)
						{
							PatchTiledata(PatchedBlocks, Patch);
						}
					}
					return true;
				}
			}			
			catch (Exception e)
			{
                Console.WriteLine(e);
				return false;
			} 			
		}
		private static bool PatchMUO(string file)
		{
			try
			{
				using(BinaryReader Patch = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read)))
				{
					// A wrong signature or version returns false before anything is written.
					if (Patch.ReadInt32() != 0x504F554D) return false;
					if (Patch.ReadInt32() != 0x00000001) return false; //Версия

					while (Patch.ReadByte() != 0x00); //Комментарии
					while (Patch.ReadByte() != 0x00); //Комментарии
					while (Patch.ReadByte() != 0x00); //Комментарии

					ArrayList PatchedFile   = new ArrayList();
					Hashtable PatchedBlocks = new Hashtable();

					Entry5D[] b = new Entry5D[Patch.ReadInt32()];

					for (int i = 0; i < b.Length; i++)
					{
						b[i].File   = Patch.ReadInt32();
						b[i].Index  = Patch.ReadInt32();
						// In MUO, Extra comes before Length, unlike the UOP order.
						b[i].Extra  = Patch.ReadInt32();
						b[i].Length = Patch.ReadInt32();
						b[i].Lookup = (int)Patch.BaseStream.Position;

						if (b[i].Length >= 0) Patch.BaseStream.Position += b[i].Length;
						// File id 0x40 is folded into 0, so those records reach the map writer.
						if (b[i].File == 0x40) b[i].File = 0x00;
						
						PatchedBlocks[string.Format("{0} ~ {1}", b[i].File, b[i].Index)] = b[i];
                        
						if (!PatchedFile.Contains(b[i].File)) PatchedFile.Add(b[i].File);

						if ((i & 1000) == 0) Console.Write("\rLoading " + file + "\t{0}%", (i * 100) / Math.Max(1, b.Length - 1));
					}

					Console.WriteLine("\rLoading " + file + "\tDONE");

					for (int i = 0; i < PatchedFile.Count; i++)
					{
                        int fileId = (int)PatchedFile[i];
						
						if (fileId == 2 || fileId == 4 || fileId == 6 || fileId == 8 || 
							fileId == 10 || fileId == 12 || fileId == 14 || fileId == 16) 
						{ 
							PatchStandart(PatchedBlocks, Patch, fileId); 
						}
						if (fileId == 32)
						{ 
							PatchHues(PatchedBlocks, Patch);
						}
						if (fileId == 0)
						{
							PatchMap(PatchedBlocks, Patch);
						}
						if (fileId == 30)
						{
							PatchTiledata(PatchedBlocks, Patch);
						}
					}
					return true;
				}
			}			
			catch (Exception e)
			{
                Console.WriteLine(e);
				return false;
			} 			
		}
//-------------------------------------------------
		private static void PatchStandart(Hashtable HTable, BinaryReader patch, int file)
		{
			try
			{
				string fileidx = "";
				string filemul = "";
				
				if (file == 2) { fileidx = "staidx0.mul" ; filemul = "statics0.mul"; }
				if (file == 4) { fileidx = "artidx.mul"  ; filemul = "art.mul"     ; }
				if (file == 6) { fileidx = "anim.idx"    ; filemul = "anim.mul"    ; }
				if (file == 8) { fileidx = "soundidx.mul"; filemul = "sound.mul"   ; }
				if (file == 10){ fileidx = "texidx.mul"  ; filemul = "texmaps.mul" ; }
				if (file == 12){ fileidx = "gumpidx.mul" ; filemul = "gumpart.mul" ; }
				if (file == 14){ fileidx = "multi.idx"   ; filemul = "multi.mul"   ; }
				if (file == 16){ fileidx = "skills.idx"  ; filemul = "skills.mul"  ; }
				
				// The index is opened for overwrite and the data file for append, so new data goes
				// after the existing content and the old bytes stay in place.
				using(BinaryWriter   index   = new BinaryWriter(new FileStream(fileidx, FileMode.Open  , FileAccess.Write)))
				using(BinaryWriter   stream  = new BinaryWriter(new FileStream(filemul, FileMode.Append, FileAccess.Write)))
				{
					// Index records are 12 bytes (offset, length, extra), so only indices that
					// already exist in the index file can be patched.
					for (int i = 0; i < index.BaseStream.Length / 12; i++)
					{
						if (HTable[string.Format("{0} ~ {1}", file, i)] != null)
						{
							Entry5D e = (Entry5D)HTable[string.Format("{0} ~ {1}", file, i)];
							
							// For example, record 5 is rewritten at byte 60.
							index.Seek(i * 12, SeekOrigin.Begin);
							if (e.Lookup > -1) patch.BaseStream.Seek(e.Lookup, SeekOrigin.Begin);
							
							// The offset is the data file's end position before the append, which
							// is where the bytes written below land; -1 is written when the record
							// has no data.
							if (e.Lookup > -1) index.Write((int)stream.BaseStream.Position); else index.Write(-1);
							index.Write(e.Length);
							index.Write(e.Extra);
							
							// Data bytes are copied only when Length is zero or more.
							if (e.Length > -1) stream.Write(patch.ReadBytes(e.Length));
						}
						if ((i & 1000) == 0) Console.Write("\rStarting patching " + filemul + "\t{0}%", (i * 100) / (index.BaseStream.Length / 12 - 1));
					}
				}
				Console.WriteLine("\rStarting patching " + filemul + "\tDONE (Patch " + file + ")");
			}
			catch (FileNotFoundException)
			{
				Console.WriteLine("Patch " + file + " : Mul Not Found");
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}
		private static void PatchHues(Hashtable HTable, BinaryReader patch)
		{
			try
			{
				string file = "hues.mul";
				using(BinaryWriter stream = new BinaryWriter(new FileStream(file, FileMode.Open, FileAccess.Write)))
				{
					// hues.mul is treated as 375 fixed blocks of 708 bytes, and block i is
					// overwritten at i × 708.
					for (int i = 0; i < 375; i++)
					{
						if (HTable[string.Format("{0} ~ {1}", 32, i)] != null)
						{
							Entry5D e = (Entry5D)HTable[string.Format("{0} ~ {1}", 32, i)];
							stream.Seek(i * 708, SeekOrigin.Begin);
							patch.BaseStream.Seek(e.Lookup, SeekOrigin.Begin);
							
							// One 4-byte value plus eight 88-byte pieces fills exactly 708 bytes;
							// each source piece is 152 bytes long, and its last 64 bytes are not
							// copied.
							stream.Write(patch.ReadInt32());
							for (int j = 0; j < 8; j++)
							{
								stream.Write(patch.ReadBytes(88));
								patch.BaseStream.Position += 64;
							}
						}
						Console.Write("\rStarting patching " + file + "\t{0}%", (i * 100) / (374));
					}
				}

				Console.WriteLine("\rStarting patching " + file + "\tDONE (Patch 32)");
			}
			catch (FileNotFoundException)
			{
				Console.WriteLine("Patch 32 : Mul Not Found");
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}
        private static void PatchMap(Hashtable HTable, BinaryReader patch)
        {
            try
            {
                string file = "map0.mul";
                using (BinaryWriter stream = new BinaryWriter(new FileStream(file, FileMode.Open, FileAccess.Write)))
                {
					// map0.mul is treated as 393216 blocks of 196 bytes; for example, block 10 is
					// overwritten at 1960.
					for (int i = 0; i < 393216; i++) 
					{
						if (HTable[string.Format("{0} ~ {1}", 0, i)] != null) 
						{
							Entry5D e = (Entry5D)HTable[string.Format("{0} ~ {1}", 0, i)];
							stream.Seek(i * 196, SeekOrigin.Begin);
							patch.BaseStream.Seek(e.Lookup, SeekOrigin.Begin);
							
							stream.Write(patch.ReadBytes(196));
						}
						// Progress is printed on every block, not on a sampled subset.
						Console.Write("\rStarting patching " + file + "\t{0}%", (i * 100) / (393215)); 
					}
                }

                Console.WriteLine("\rStarting patching " + file + "\tDONE (Patch 0)");
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("Patch 0 : Mul Not Found");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        private static void PatchTiledata(Hashtable HTable, BinaryReader patch)
        {
            try
            {
                string file = "tiledata.mul";
                using (BinaryWriter stream = new BinaryWriter(new FileStream(file, FileMode.Open, FileAccess.Write)))
                {
					// Records 0–511 and 512–1023 go to two separate regions.
					for (int i = 0; i < 1024; i++) 
					{
						if (HTable[string.Format("{0} ~ {1}", 30, i)] != null) 
						{
							Entry5D e = (Entry5D)HTable[string.Format("{0} ~ {1}", 30, i)];
							// The first 512 records are placed at i × Length; the rest start at
							// 428032, so with Length 26, record 513 lands at 428058.
							if (i < 512) stream.Seek(i * e.Length, SeekOrigin.Begin); else stream.Seek(428032 + (i - 512) * e.Length, SeekOrigin.Begin);
							patch.BaseStream.Seek(e.Lookup, SeekOrigin.Begin);
							
							stream.Write(patch.ReadBytes(e.Length));
						}
						Console.Write("\rStarting patching " + file + "\t{0}%", (i * 100) / (1023)); 
					}
				}

                Console.WriteLine("\rStarting patching " + file + "\tDONE (Patch 30)");
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("Patch 30 : Mul Not Found");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
