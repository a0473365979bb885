/*
 * Checks the line-counting tool by running its built program in a temporary Workspace and
 * asserting on the exit code and the printed totals. The tests cover counting files chosen by a
 * name pattern, with and without -r, and dropping blank lines with -noemptyline. They also check
 * the defaults when no option is given, and that bad options make the tool exit with 1.
 */
using Xunit;

namespace Tools.Tests
{
	public class AlvoViaTests
	{
		const string Tool = "008_alvoVia";

		[Fact]
		public void CountsLinesOfMatchingFilesInTree()
		{
			using Workspace ws = new Workspace();
			// a.cs has three lines, one of them only a space and a tab, and b.cs has "three" and
			// an empty CRLF line, so the total is 3 + 2 = 5; c.txt is left out by "*.cs".
			ws.Write("src/a.cs", "one\n \t\ntwo\n");
			ws.Write("src/sub/b.cs", "three\r\n\r\n");
			ws.Write("src/c.txt", "x\ny\n");

			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-fname", "*.cs", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 files contain 5 number of lines.", output);

			(code, output) = ws.Run(Tool, "-srcdir", "src", "-fname", "*.cs", "-r", "-noemptyline", "-verbose");
			Assert.Equal(0, code);
			Assert.Contains("src/sub/b.cs contains 1 lines.", output);
			Assert.Contains("2 files contain 3 number of lines.", output);
		}

		[Fact]
		public void DefaultsToAllFilesOfCurrentFolderOnly()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "1\n2\n");
			ws.Write("b", "3\n");
			ws.Write("sub/c.txt", "4\n");

			// With no options, a.txt (2 lines) and b (1 line, no extension) are counted, and
			// sub/c.txt is skipped.
			var (code, output) = ws.Run(Tool, "-verbose");

			Assert.Equal(0, code);
			Assert.Contains("2 files contain 3 number of lines.", output);
		}

		[Fact]
		public void RejectsUnknownOptionAndMissingFolder()
		{
			using Workspace ws = new Workspace();

			var (code, output) = ws.Run(Tool, "-x");
			Assert.Equal(1, code);
			Assert.Contains("Unknown paramater: -x", output);

			(code, output) = ws.Run(Tool, "-srcdir", "nosuch");
			Assert.Equal(1, code);
			// The folder is reported with a trailing slash added.
			Assert.Contains("Source Directory nosuch/ does not exist.", output);
		}
	}
}
