/*
 * Checks the line-ending tool through Workspace. Each CR LF pair becomes LF, while a CR on its own
 * is kept. The tests cover mirroring into -destdir, rewriting in place when no -destdir is given,
 * and option errors.
 */
using System.IO;
using Xunit;

namespace Tools.Tests
{
	public class NorveTixTests
	{
		const string Tool = "001_norveTix";

		[Fact]
		public void ConvertsMatchingFilesIntoDestTreeAndKeepsLoneCr()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.txt", "A\r\nB\rC\r\n");
			ws.Write("src/sub/b.txt", "x\r\ny\r");
			ws.Write("src/c.log", "log\r\n");

			// Only *.txt files are converted into out, keeping their sub path. c.log is not
			// copied, and src is left unchanged.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-fname", "*.txt", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were modified.", output);
			Assert.Equal("A\nB\rC\n", ws.Read("out/a.txt"));
			// A trailing lone CR is kept as well.
			Assert.Equal("x\ny\r", ws.Read("out/sub/b.txt"));
			Assert.False(ws.Exists("out/c.log"));
			Assert.Equal("A\r\nB\rC\r\n", ws.Read("src/a.txt"));
		}

		[Fact]
		public void WithoutDestDirRewritesInPlace()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "1\r\n2\r\n");
			ws.Write("sub/b.txt", "3\r\n");

			// Without -r, sub/b.txt keeps its CR LF, so the count is 1.
			var (code, output) = ws.Run(Tool, "-fname", "*.txt");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were modified.", output);
			Assert.Equal("1\n2\n", ws.Read("a.txt"));
			Assert.Equal("3\r\n", ws.Read("sub/b.txt"));
		}

		[Fact]
		public void RejectsMissingPatternAndMissingFolder()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "1\r\n");

			var (code, output) = ws.Run(Tool, "-srcdir", ".");
			Assert.Equal(1, code);
			Assert.Contains("-fname (files to process) must be specified.", output);

			(code, output) = ws.Run(Tool, "-srcdir", "nosuch", "-fname", "*.txt");
			Assert.Equal(1, code);
			Assert.Contains("Source Directory nosuch/ does not exist.", output);
			// The failed runs leave a.txt unchanged.
			Assert.Equal("1\r\n", ws.Read("a.txt"));
		}
	}
}
