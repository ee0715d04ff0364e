/*
 * Patches a file in place by finding byte patterns and overwriting each match with a replacement
 * of the same length. Main reads the whole file into a buffer, then runs either one search-replace
 * given on the command line or, for /F, each line of a rule file through the same handlers. Text
 * patterns are encoded to bytes and then to hex, so every path ends in BinaryDo, which finds
 * matches in the buffer and writes the replacement bytes through the open stream. Writes never
 * update the buffer, so later rules and passes search the file's contents as first read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Globalization;

namespace BinaryPatcher
{
	class ByteReplacer
	{
		[STAThread()]
		static void Main(string[] args)
		{
			// /F needs only mode, file and rule file; every other mode needs mode, file, search
			// and replace, as in "/S app.bin abc xyz".
			if(args.Length < 3 || (args.Length < 4 && args[0].ToUpper() != "/F"))
			{
				Usage();
				return;
			}

			string Action = args[0].ToUpper();
			string FilePath = args[1];

			if(!File.Exists(FilePath))
			{
				Console.WriteLine(String.Format("File {0} not exist.", FilePath));
				return;
			}

			FileStream fs = null;
			// Stays -1 when the mode is unknown, the lengths differ or the rule file is missing,
			// and then the error message is printed; 0 and positive values are match counts.
			int Result = -1;
			
			try
			{
				byte[] buffer;
				using(fs = File.Open(FilePath, FileMode.Open, FileAccess.ReadWrite))
				{
					// The whole file is held in memory; matches are looked up in this buffer while
					// writes go to the stream.
					buffer = new Byte[fs.Length]; 
					fs.Read(buffer, 0, (int)fs.Length);

					switch(Action)
					{
						case "/F":
							if(File.Exists(args[2]))
							{
								Result = RuleDo(ref fs, ref buffer, args[2]);
							}
							break;

						case "/S":
							// Lengths must match so the replacement overwrites exactly the matched
							// bytes and nothing after them; for /B this compares counts of hex
							// digits.
							if(args[2].Length != args[3].Length) break;
							Result = StringDo(ref fs, ref buffer, args[2], args[3], false, false);
							break;

						case "/SC":
							if(args[2].Length != args[3].Length) break;
							Result = StringDo(ref fs, ref buffer, args[2], args[3], false, true);
							break;

						case "/U":
							if(args[2].Length != args[3].Length) break;
							Result = StringDo(ref fs, ref buffer, args[2], args[3], true, false);
							break;

						case "/UC":
							if(args[2].Length != args[3].Length) break;
							Result = StringDo(ref fs, ref buffer, args[2], args[3], true, true);
							break;

						case "/B":
							if(args[2].Length != args[3].Length) break;
							Result = BinaryDo(ref fs, ref buffer, args[2], args[3]);
							break;
					}
				}

				// RuleDo never returns a negative count, so a rule file with no matches reports
				// that the pattern was not found.
				if(Result > 0)
				{
					Console.WriteLine(String.Format("Succeful. {0} entries replaced.", Result));
				}
				else if(Result == 0)
				{
					Console.WriteLine("Pattern not found.");
				}
				else if(Result == -2)
				{
					Console.WriteLine("Succeful. Key replaced.");
				}
				else
				{
					Console.WriteLine("Error.");
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Error: " + e.Message + "\r\n");
			}
			finally
			{
				if(fs != null)
				{
					fs.Close();
				}
			}
		}

		static void Usage()
		{
			Console.WriteLine("Using:\r\nsnr.exe /S[C] /U[C] /B filename.ext search replace" + "\r\nsnr.exe /F filename.ext rulefile");
		}

		static int KeyReplace(ref FileStream fs, ref byte[] buffer, string key)
		{
			return -2;
		}

		static int RuleDo(ref FileStream fs, ref byte[] buffer, string ruleFile)
		{
			int Result = 0;
			
			TextReader rulefilereader = null;

			try
			{
				using(rulefilereader = File.OpenText(ruleFile))
				{
					string currentline = "";
					while((currentline = rulefilereader.ReadLine()) != null)
					{
						// Arguments are split on single spaces, so a search or replace text cannot
						// itself contain a space; lines with fewer than three parts and unknown
						// modes are skipped.
						currentline = currentline.Trim();
						string [] opt = currentline.Split(' ');
						if(opt.Length < 3) continue;

						switch(opt[0])
						{
							case "/S":
								if(opt[1].Length != opt[2].Length) break;
								Result += StringDo(ref fs, ref buffer, opt[1], opt[2], false, false);
								break;

							case "/SC":
								if(opt[1].Length != opt[2].Length) break;
								Result += StringDo(ref fs, ref buffer, opt[1], opt[2], false, true);
								break;

							case "/U":
								if(opt[1].Length != opt[2].Length) break;
								Result += StringDo(ref fs, ref buffer, opt[1], opt[2], true, false);
								break;

							case "/UC":
								if(opt[1].Length != opt[2].Length) break;
								Result += StringDo(ref fs, ref buffer, opt[1], opt[2], true, true);
								break;

							case "/B":
								if(opt[1].Length != opt[2].Length) break;
								Result += BinaryDo(ref fs, ref buffer, opt[1], opt[2]);
								break;
						}
					}
				}
			}
			catch(Exception e)
			{
				// An error stops reading further rules but still returns the count of replacements
				// already written.
				Console.WriteLine("Error: " + e.Message + "\r\n");
			}
			finally
			{
				if(rulefilereader != null)
				{
					rulefilereader.Close();
				}
			}
			return Result;
		}

		/// <summary>
		/// Renders each byte as two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
		/// </summary>
		static string Byte2Hex(byte[] data)
		{
			string str = "";
			if(data.Length != 0 && data != null)
			{
				for(int i = 0; i < data.Length; i++)
				{
					str += String.Format("{0:x2}", data[i]);
				}
			}
			return str;
		}

		/// <summary>
		/// Reads pairs of hex digits, so "4142" gives {0x41, 0x42}; an odd trailing digit is
		/// dropped, and any pair that fails to parse makes the whole result null.
		/// </summary>
		static byte[] Hex2Byte(string data)
		{
			byte[] bytes = new byte[data.Length / 2];
			try
			{
				for(int i = 0; i < data.Length / 2; i++)
				{
					bytes[i] = Byte.Parse(data.Substring(i * 2, 2), NumberStyles.HexNumber);
				}
			}
			catch
			{
				return null;
			}
			return bytes;
		}
		static int StringDo(ref FileStream fs, ref byte[] buffer, string search, string replace, bool SearchUnicode, bool AllCaps)
		{
			// ASCII gives one byte per character and Encoding.Unicode gives two, little-endian, so
			// "AB" becomes "4142" or "41004200"; texts of equal length thus give byte patterns of
			// equal length.
			Encoding tEncoding;
			int Result = 0;

			if(SearchUnicode)
			{
				tEncoding = Encoding.Unicode;
			}
			else
			{
				tEncoding = Encoding.ASCII;
			}

			string tsMatched = Byte2Hex(tEncoding.GetBytes(search));
			string tsReplace = Byte2Hex(tEncoding.GetBytes(replace));
			Result += BinaryDo(ref fs, ref buffer, tsMatched, tsReplace);

			// Up to three passes run: the text as given, then upper case, then lower case. A case
			// pass whose search bytes are those of the text as given, such as for "123", is
			// skipped, so each place is replaced once, with the replacement as given.
			if(AllCaps)
			{
				string tsMatchedUpper = Byte2Hex(tEncoding.GetBytes(search.ToUpper()));
				string tsReplaceUpper = Byte2Hex(tEncoding.GetBytes(replace.ToUpper()));
				string tsMatchedLower = Byte2Hex(tEncoding.GetBytes(search.ToLower()));
				string tsReplaceLower = Byte2Hex(tEncoding.GetBytes(replace.ToLower()));
				if(tsMatchedUpper != tsMatched) Result += BinaryDo(ref fs, ref buffer, tsMatchedUpper, tsReplaceUpper);
				if(tsMatchedLower != tsMatched) Result += BinaryDo(ref fs, ref buffer, tsMatchedLower, tsReplaceLower);
			}
			return Result;
		}
		static int BinaryDo(ref FileStream fs, ref byte[] buffer, string search, string replace)
		{
			int Result = 0;

			byte[] SearchBytes = Hex2Byte(search);
			byte[] ReplaceBytes = Hex2Byte(replace);
			
			// Invalid hex in either pattern replaces nothing and counts as zero matches.
			if(SearchBytes == null || ReplaceBytes == null)
			{
				return Result;
			}

			// Offsets are positions in the buffer, which equal file positions because the buffer
			// holds the whole file from offset 0.
			long[] offsets = SearchAllOffsets(ref buffer, SearchBytes);

			if(offsets != null)
			{
				for(int i = 0; i < offsets.Length; i++)
				{
					// Overwrites ReplaceBytes.Length bytes at each match, which equals the search
					// length, so the file length does not change.
					fs.Seek(offsets[i], SeekOrigin.Begin);
					fs.Write(ReplaceBytes, 0, ReplaceBytes.Length);	
					Result++;
				}
			}
			return Result;
		}
		static long[] SearchAllOffsets(ref byte[] buffer, byte[] pattern) 
		{
			return SearchAllOffsetsInRange(0, buffer.Length, ref buffer, pattern);
		}

		/// <summary>
		/// Collects matches that do not overlap, from left to right: after a match the search
		/// resumes past its end, so "aa" in "aaaa" is found at 0 and 2, not at 1. Returns null when
		/// nothing matches, when the range is empty or invalid, or when it is shorter than the
		/// pattern.
		/// </summary>
		static long[] SearchAllOffsetsInRange(long startOffset, long endOffset, ref byte[] buffer,byte[] pattern) 
		{
			if(startOffset >= 0 && endOffset <= buffer.Length && startOffset < endOffset) 
			{
				if (endOffset - startOffset < pattern.Length) 
				{
					return null;
				}
				long nFoundOffset = 0;

				long nOffset = 0;

				ArrayList OffsetArray = new ArrayList();

				while(true) 
				{
					nFoundOffset = SearchOffsetInRange(nOffset, endOffset, ref buffer, pattern);

					if(nFoundOffset == -1) 
					{
						break;
					}
					OffsetArray.Add(nFoundOffset);
					nOffset = nFoundOffset + pattern.Length;
				}
				long[] offsets = new long[OffsetArray.Count];
				OffsetArray.CopyTo(offsets);
				if (offsets.Length != 0) 
				{
					return offsets;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first index where the pattern starts, or -1 when none fits before endOffset;
		/// the first byte is checked before a slice the size of the pattern is copied and compared.
		/// </summary>
		static long SearchOffsetInRange(long startOffset, long endOffset, ref byte[] buffer, byte[] pattern) 
		{
			if(startOffset >= 0 && endOffset <= buffer.Length && startOffset < endOffset) 
			{
				if (endOffset - startOffset < pattern.Length) 
				{
					return -1;
				}
				byte[] part;
				// The last start tried is endOffset - pattern.Length, the final place where a
				// whole pattern still fits.
				for(long i = startOffset; i < endOffset - pattern.Length + 1; i++) 
				{
					if(buffer[i] == pattern[0]) 
					{
						part = new byte[pattern.Length];

						Array.Copy(buffer, i, part, 0, pattern.Length);

						if(CompareTwoByteArray(pattern, part)) 
						{
							return i;
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Treats the arrays as equal when their MD5 digests, written as hex text, are the same;
		/// the caller passes arrays of the same length.
		/// </summary>
		static bool CompareTwoByteArray(byte[] array1, byte[] array2)
		{
			MD5CryptoServiceProvider Comparer = new MD5CryptoServiceProvider();

			byte[] hash1 = Comparer.ComputeHash(array1);
			byte[] hash2 = Comparer.ComputeHash(array2);

			return (String.Compare(BitConverter.ToString(hash1), BitConverter.ToString(hash2)) == 0);
		}
	}
}
