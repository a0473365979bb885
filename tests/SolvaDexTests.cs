/*
 * Checks the line-filtering tool, which keeps only the lines that the regex matches in full. The
 * tests cover -destdir with -r, rewriting in place, quote escapes with -quotes, -casesens, and
 * option errors.
 */
using Xunit;

namespace Tools.Tests
{
	public class SolvaDexTests
	{
		const string Tool = "004_solvaDex";

		[Fact]
		public void KeepsOnlyWholeLineMatchesInTree()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.txt", "keep 1\ndrop\nKEEP 2\nnot keep 3\nx\nnot x\n");
			ws.Write("src/sub/b.txt", "keep\nx\n");
			ws.Write("src/c.log", "drop\n");

			// "keep.*|x" must match the whole line, so "not keep 3" and "not x" are dropped even
			// though they contain a match. "KEEP 2" stays because case is ignored.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-regex", "keep.*|x", "-fname", "*.txt", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were modified.", output);
			Assert.Equal("keep 1\nKEEP 2\nx\n", ws.Read("out/a.txt"));
			Assert.Equal("keep\nx\n", ws.Read("out/sub/b.txt"));
			Assert.False(ws.Exists("out/c.log"));
			Assert.Equal("keep 1\ndrop\nKEEP 2\nnot keep 3\nx\nnot x\n", ws.Read("src/a.txt"));
		}

		[Fact]
		public void InPlaceWithQuotesAndCaseSensitivity()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "say \"hi\"\nsay \"HI\"\nsay hi\n");

			// Q stands for a double quote, so the pattern is say "hi"; with -casesens, "say
			// \"HI\"" and "say hi" are dropped.
			var (code, output) = ws.Run(Tool, "-regex", "say QhiQ", "-quotes", "Q", "-casesens", "-fname", "*.txt");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were modified.", output);
			Assert.Equal("say \"hi\"\n", ws.Read("a.txt"));
			// Rewriting in place leaves no extra a.txt0 file behind.
			Assert.False(ws.Exists("a.txt0"));
		}

		[Fact]
		public void RejectsMissingRegexAndMissingFolder()
		{
			using Workspace ws = new Workspace();

			var (code, output) = ws.Run(Tool, "-fname", "*.txt");
			Assert.Equal(1, code);
			Assert.Contains("Regular expression to match text lines cannot be empty string.", output);

			(code, output) = ws.Run(Tool, "-srcdir", "nosuch", "-regex", "x");
			Assert.Equal(1, code);
			Assert.Contains("Source Directory nosuch/ does not exist.", output);
		}
	}
}
