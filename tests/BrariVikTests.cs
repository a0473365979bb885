/*
 * Checks the deletion tool through Workspace. Files whose name, not their folder path, matches a
 * regex are deleted. -r reaches subfolders, -delemptydirs removes folders left empty, -casesens
 * makes the match exact in case, and bad options exit with 1.
 */
using System.IO;
using Xunit;

namespace Tools.Tests
{
	public class BrariVikTests
	{
		const string Tool = "003_brariVik";

		[Fact]
		public void DeletesMatchingNamesInTreeAndEmptiedFolders()
		{
			using Workspace ws = new Workspace();
			ws.Write("d/a.tmp", "");
			ws.Write("d/keep.txt", "");
			ws.Write("d/sub/b.TMP", "");
			ws.Write("d/tmp/c.txt", "");

			// Without -casesens, b.TMP matches as well. d/sub holds nothing once b.TMP is gone, so
			// it is removed, while d/tmp keeps c.txt.
			var (code, output) = ws.Run(Tool, "-dir", "d", "-filepath", @"\.tmp$", "-r", "-delemptydirs");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were deleted.", output);
			Assert.False(ws.Exists("d/a.tmp"));
			Assert.True(ws.Exists("d/keep.txt"));
			Assert.False(Directory.Exists(ws.PathOf("d/sub")));
			// Only the file name is matched, never the folder part.
			Assert.True(ws.Exists("d/tmp/c.txt"));
		}

		[Fact]
		public void CaseSensitiveWithoutRecursionLeavesOthers()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.tmp", "");
			ws.Write("B.TMP", "");
			ws.Write("sub/c.tmp", "");

			// Only a.tmp is deleted: B.TMP differs in case, and sub/c.tmp is out of reach without
			// -r.
			var (code, output) = ws.Run(Tool, "-filepath", @"\.tmp$", "-casesens");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were deleted.", output);
			Assert.False(ws.Exists("a.tmp"));
			Assert.True(ws.Exists("B.TMP"));
			Assert.True(ws.Exists("sub/c.tmp"));
		}

		[Fact]
		public void RejectsMissingPatternAndMissingFolder()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.tmp", "");

			var (code, output) = ws.Run(Tool, "-dir", ".");
			Assert.Equal(1, code);
			Assert.Contains("-filepath is empty string.", output);

			(code, output) = ws.Run(Tool, "-dir", "nosuch", "-filepath", "tmp");
			Assert.Equal(1, code);
			Assert.Contains("Directory nosuch/ does not exist.", output);
			// The rejected runs delete nothing.
			Assert.True(ws.Exists("a.tmp"));
		}
	}
}
