/*
 * Checks the find-and-replace tool through Workspace. The tests cover case-insensitive and
 * case-sensitive find, and regex mode with groups. They also cover escape letters that stand for
 * quote, tab and line feed, copying into -destdir versus rewriting in place, and option errors.
 * Where the file's single-byte encoding must survive, files are compared byte for byte.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Tools.Tests
{
	public class BelmeMexTests
	{
		const string Tool = "010_belmeMex";

		[Fact]
		public void CaseInsensitiveFindReplacesAnyCaseAndCopiesTheRest()
		{
			using Workspace ws = new Workspace();
			// The top folder holds only a capitalised match, so neither the file order nor the
			// first file can hide a fault in the subfolder.
			ws.Write("src/sub/b.txt", "hello world, HELLO");
			ws.Write("src/sub/c.txt", "nothing");
			ws.Write("src/sub/d.log", "hello");
			// a.txt is saved in a single-byte code page and keeps its bytes.
			File.WriteAllBytes(ws.PathOf("src/a.txt"), Encoding.Latin1.GetBytes("Hello w\u00f6rld"));

			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-find", "hello", "-replace", "bye", "-fname", "*.txt", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were modified.", output);
			// "Hello" matches "hello" with case ignored, and the Latin-1 byte of ö comes through
			// unchanged.
			Assert.Equal(Encoding.Latin1.GetBytes("bye w\u00f6rld"), File.ReadAllBytes(ws.PathOf("out/a.txt")));
			Assert.Equal("bye world, bye", ws.Read("out/sub/b.txt"));
			Assert.Equal("nothing", ws.Read("out/sub/c.txt"));
			Assert.False(ws.Exists("out/sub/d.log"));
			// With -destdir, the source file is left as it was.
			Assert.Equal(Encoding.Latin1.GetBytes("Hello w\u00f6rld"), File.ReadAllBytes(ws.PathOf("src/a.txt")));
		}

		[Fact]
		public void CaseSensitiveFindWithEscapesInPlace()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "Say \"hi\"\nsay \"hi\"\n");
			ws.Write("b.txt", "SAY");

			// With Q, T and N standing for quote, tab and line feed, the search is Say "hi" plus a
			// newline, and the replacement is a quote, "$1" and a tab; with -casesens only the
			// first line of a.txt matches.
			var (code, output) = ws.Run(Tool, "-find", "Say QhiQN", "-replace", "Q$1T", "-quotes", "Q", "-tab", "T", "-lf", "N", "-casesens", "-fname", "*.txt");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were modified.", output);
			// In find mode, "$1" is written literally and not taken as a group.
			Assert.Equal("\"$1\tsay \"hi\"\n", ws.Read("a.txt"));
			Assert.Equal("SAY", ws.Read("b.txt"));
		}

		[Fact]
		public void RegexModeUsesGroupsAndCopiesFilesWithoutMatch()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.txt", "id=12\nID=7\n");
			ws.Write("src/b.txt", "none");

			// Both lines are rewritten, so ^ and $ match at each line, and "ID=7" matches the
			// lower-case pattern without -casesens; [$1] puts the digits of group 1 in brackets.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-regex", "^id=([0-9]+)$", "-replace", "[$1]");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were modified.", output);
			Assert.Equal("[12]\n[7]\n", ws.Read("out/a.txt"));
			// A file with no match is still copied into -destdir.
			Assert.Equal("none", ws.Read("out/b.txt"));
		}

		[Fact]
		public void RejectsMissingOrBothSearchOptions()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "a");

			// Giving neither -find nor -regex is rejected.
			var (code, output) = ws.Run(Tool, "-replace", "b");
			Assert.Equal(1, code);
			Assert.Contains("Text to 'search for' cannot be empty string.", output);

			(code, output) = ws.Run(Tool, "-find", "a", "-regex", "a", "-replace", "b");
			Assert.Equal(1, code);
			Assert.Contains("-find and -regex options cannot be specified together.", output);
			// Neither failed run changes a.txt.
			Assert.Equal("a", ws.Read("a.txt"));
		}
	}
}
