/*
 * Checks the copy tool. The -filepath regex is tested against each path as given from the working
 * folder, with forward slashes. Matching files are copied into -destdir with the layout they had
 * under -srcdir. The tests also cover -diff, -casesens, -copyemptydirs and option errors.
 */
using System.IO;
using Xunit;

namespace Tools.Tests
{
	public class SytaVikTests
	{
		const string Tool = "002_sytaVik";

		[Fact]
		public void CopiesFilesWhosePathMatchesIntoMirroredTree()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.txt", "a");
			ws.Write("src/sub/b.TXT", "b");
			ws.Write("src/sub/c.log", "c");
			ws.Write("src/skip/d.txt", "d");
			Directory.CreateDirectory(ws.PathOf("src/empty"));

			// Paths are seen as "src/...": a.txt and sub/b.TXT match with case ignored, and
			// sub/c.log and skip/d.txt do not. No folder is made for skip or for the empty folder.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-filepath", @"^src/(sub/)?[^/]*\.txt$", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were copied.", output);
			Assert.Equal("a", ws.Read("out/a.txt"));
			Assert.Equal("b", ws.Read("out/sub/b.TXT"));
			Assert.False(ws.Exists("out/sub/c.log"));
			Assert.False(Directory.Exists(ws.PathOf("out/skip")));
			Assert.False(Directory.Exists(ws.PathOf("out/empty")));
		}

		[Fact]
		public void DiffCaseSensAndEmptyDirsRules()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.txt", "new a");
			ws.Write("src/b.txt", "new b");
			ws.Write("src/C.TXT", "c");
			Directory.CreateDirectory(ws.PathOf("src/empty"));
			ws.Write("out/a.txt", "old a");

			// With -diff, out/a.txt already exists and keeps "old a", while b.txt is copied.
			// -casesens leaves out C.TXT, and -copyemptydirs creates out/empty, so the copy count
			// is 1.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-filepath", @"\.txt$",
				"-diff", "-casesens", "-copyemptydirs", "-r");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were copied.", output);
			Assert.Equal("old a", ws.Read("out/a.txt"));
			Assert.Equal("new b", ws.Read("out/b.txt"));
			Assert.False(ws.Exists("out/C.TXT"));
			Assert.True(Directory.Exists(ws.PathOf("out/empty")));
		}

		[Fact]
		public void RejectsMissingOptionsAndFolder()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "a");

			// With only -filepath given, the missing -destdir is what gets reported.
			var (code, output) = ws.Run(Tool, "-filepath", "a");
			Assert.Equal(1, code);
			Assert.Contains("You must specify destination directory -destdir", output);

			(code, output) = ws.Run(Tool, "-destdir", "out");
			Assert.Equal(1, code);
			Assert.Contains("-filepath is empty string.", output);

			(code, output) = ws.Run(Tool, "-srcdir", "nosuch", "-destdir", "out", "-filepath", "a");
			Assert.Equal(1, code);
			Assert.Contains("Directory nosuch/ does not exist.", output);
			// The failed run creates no out folder.
			Assert.False(Directory.Exists(ws.PathOf("out")));
		}
	}
}
