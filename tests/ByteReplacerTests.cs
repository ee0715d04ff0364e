/*
 * Tests the byte-replacing command-line program end to end by calling its entry point with
 * arguments and comparing both the printed message and the file's bytes afterwards. Run swaps the
 * console writer for the duration of each call. Each test works on its own temporary file, which
 * Dispose removes along with any rules file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace BinaryPatcher.Tests
{
	// One class, so that no two tests share the console at once.
	public class ByteReplacerTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own freshly created empty
		/// file.
		/// </summary>
		string FilePath = Path.GetTempFileName();

		public void Dispose()
		{
			// File.Delete does not throw when the file is absent, so tests that never write a
			// rules file still clean up.
			File.Delete(FilePath);
			File.Delete(FilePath + ".rules");
		}

		// Runs the program as a user does, through its entry point, and returns what it printed.
		static string Run(params string[] args)
		{
			TextWriter original = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// The argument array is wrapped in an object array so that it reaches the entry
				// point as its single string[] parameter.
				Assembly.Load("snr").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restored in finally so a throwing entry point cannot leave later tests writing
				// into this buffer.
				Console.SetOut(original);
			}
			// Trim drops the trailing newline, so expected messages are compared without it.
			return output.ToString().Trim();
		}

		[Fact]
		public void FewerThanThreeArgumentsPrintsUsage()
		{
			Assert.StartsWith("Using:", Run("/S", FilePath));
		}

		[Fact]
		public void AsciiReplacesEveryMatch()
		{
			File.WriteAllText(FilePath, "Hello world, Hello");
			Assert.Equal("Succeful. 2 entries replaced.", Run("/S", FilePath, "Hello", "Jello"));
			Assert.Equal("Jello world, Jello", File.ReadAllText(FilePath));
		}

		[Fact]
		public void AsciiAllCapsReplacesTextAsGivenUpperAndLower()
		{
			File.WriteAllText(FilePath, "Hello HELLO hello");
			// With C the text is matched as given, in upper case and in lower case, and the
			// replacement takes the same case at each place: 3 hits here.
			Assert.Equal("Succeful. 3 entries replaced.", Run("/SC", FilePath, "Hello", "Jello"));
			Assert.Equal("Jello JELLO jello", File.ReadAllText(FilePath));
		}

		[Fact]
		public void AllCapsReplacesAndCountsEachPlaceOnce()
		{
			File.WriteAllText(FilePath, "Call 123 and hello, HELLO");
			// "123" is identical in every case, so it counts once, not three times.
			Assert.Equal("Succeful. 1 entries replaced.", Run("/SC", FilePath, "123", "456"));
			Assert.Equal("Succeful. 2 entries replaced.", Run("/SC", FilePath, "hello", "World"));
			Assert.Equal("Call 456 and World, WORLD", File.ReadAllText(FilePath));
		}

		[Fact]
		public void UnicodeReplacesUtf16Text()
		{
			File.WriteAllBytes(FilePath, Encoding.Unicode.GetBytes("Hello HELLO"));
			Assert.Equal("Succeful. 1 entries replaced.", Run("/U", FilePath, "Hello", "Jello"));
			Assert.Equal(Encoding.Unicode.GetBytes("Jello HELLO"), File.ReadAllBytes(FilePath));
		}

		[Fact]
		public void UnicodeAllCapsReplacesBothCases()
		{
			File.WriteAllBytes(FilePath, Encoding.Unicode.GetBytes("hello HELLO"));
			Assert.Equal("Succeful. 2 entries replaced.", Run("/UC", FilePath, "hello", "World"));
			Assert.Equal(Encoding.Unicode.GetBytes("World WORLD"), File.ReadAllBytes(FilePath));
		}

		[Fact]
		public void BinaryReplacesHexBytes()
		{
			File.WriteAllBytes(FilePath, new byte[] { 0x00, 0x0a, 0x1b, 0xff });
			// Hex digits are accepted in either case; "0a1b" is the two bytes 0x0a and 0x1b.
			Assert.Equal("Succeful. 1 entries replaced.", Run("/B", FilePath, "0a1b", "FFee"));
			Assert.Equal(new byte[] { 0x00, 0xff, 0xee, 0xff }, File.ReadAllBytes(FilePath));
		}

		[Fact]
		public void RuleFileRunsEachLineAndPrintsTheTotal()
		{
			File.WriteAllText(FilePath, "Hello HELLO");
			// The blank line is skipped and the leading spaces are tolerated; the hex rule changes
			// HELLO to JELLO, so the total is 1 + 1 + 0.
			File.WriteAllLines(FilePath + ".rules", new string[] { "/S Hello Jello", "", "   /B 4845 4a45", "/S xyz abc" });
			Assert.Equal("Succeful. 2 entries replaced.", Run("/F", FilePath, FilePath + ".rules"));
			Assert.Equal("Jello JELLO", File.ReadAllText(FilePath));
		}

		[Theory]
		[InlineData("/S|{file}.missing|ab|cd", "File {file}.missing not exist.")]
		[InlineData("/S|{file}|ab|abc", "Error.")]
		[InlineData("/X|{file}|ab|cd", "Error.")]
		[InlineData("/F|{file}|{file}.rules", "Error.")]
		[InlineData("/S|{file}|zz|yy", "Pattern not found.")]
		[InlineData("/B|{file}|zz|00", "Pattern not found.")]
		public void FailuresReportAndLeaveTheFileAlone(string args, string expected)
		{
			File.WriteAllText(FilePath, "ab");
			// Arguments are split on '|' so a temp path with spaces stays one argument.
			Assert.Equal(expected.Replace("{file}", FilePath), Run(args.Replace("{file}", FilePath).Split('|')));
			Assert.Equal("ab", File.ReadAllText(FilePath));
		}

		[Fact]
		public void MatchesDoNotOverlap()
		{
			File.WriteAllText(FilePath, "aaaa");
			// Scanning resumes after each match, so "aaaa" gives two hits, not three.
			Assert.Equal("Succeful. 2 entries replaced.", Run("/S", FilePath, "aa", "bb"));
			Assert.Equal("bbbb", File.ReadAllText(FilePath));
		}

		[Fact]
		public void LaterRuleLinesStillSeeTheOriginalBytes()
		{
			File.WriteAllText(FilePath, "ab");
			File.WriteAllLines(FilePath + ".rules", new string[] { "/S ab cd", "/S cd ef" });
			// The second rule finds nothing because every rule is matched against the bytes as
			// they were before the rules file ran.
			Assert.Equal("Succeful. 1 entries replaced.", Run("/F", FilePath, FilePath + ".rules"));
			Assert.Equal("cd", File.ReadAllText(FilePath));
		}
	}
}
