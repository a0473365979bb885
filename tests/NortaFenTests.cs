/*
 * Checks the regex renaming tool through Workspace. The tests cover replacement text with group
 * references and -r through subfolders. They also cover -destdir moving files and overwriting what
 * is there, -casesens, a rename that changes only case, and option errors.
 */
using Xunit;

namespace Tools.Tests
{
	public class NortaFenTests
	{
		const string Tool = "009_nortaFen";

		[Fact]
		public void RenamesWithGroupsInTree()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/report_1.txt", "1");
			ws.Write("src/sub/Report_22.txt", "22");
			ws.Write("src/other.txt", "o");

			// Without -casesens, Report_22.txt matches too. "$2_$1" swaps the groups and keeps the
			// captured "Report" as written, and each renamed file stays in its own folder.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-renamefrom", @"^(report)_([0-9]+)\.txt$", "-renameto", "$2_$1.txt", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were renamed.", output);
			Assert.Equal("1", ws.Read("src/1_report.txt"));
			Assert.Equal("22", ws.Read("src/sub/22_Report.txt"));
			Assert.False(ws.Exists("src/report_1.txt"));
			Assert.True(ws.Exists("src/other.txt"));
		}

		[Fact]
		public void MovesToDestDirOverwritingAndRenamesCaseOnlyInPlace()
		{
			using Workspace ws = new Workspace();
			ws.Write("src/a.log", "new");
			ws.Write("out/a.txt", "old");
			ws.Write("src/sub/B.log", "b");

			// a.log becomes out/a.txt and replaces the older file there. Without -r, sub/B.log is
			// not touched.
			var (code, output) = ws.Run(Tool, "-srcdir", "src", "-destdir", "out", "-renamefrom", @"\.log$", "-renameto", ".txt", "-casesens");
			Assert.Equal(0, code);
			Assert.Equal("new", ws.Read("out/a.txt"));
			Assert.False(ws.Exists("src/a.log"));
			Assert.True(ws.Exists("src/sub/B.log"));

			(code, output) = ws.Run(Tool, "-srcdir", "src/sub", "-renamefrom", "B", "-renameto", "b");
			Assert.Equal(0, code);
			Assert.Contains("1 number of files were renamed.", output);
			Assert.Equal("b", ws.Read("src/sub/b.log"));
			Assert.False(ws.Exists("src/sub/B.log"));
		}

		[Fact]
		public void RejectsMissingTargetAndMissingFolder()
		{
			using Workspace ws = new Workspace();
			ws.Write("a.txt", "a");

			var (code, output) = ws.Run(Tool, "-renamefrom", "a");
			Assert.Equal(1, code);
			Assert.Contains("-renameto cannot be empty string.", output);

			(code, output) = ws.Run(Tool, "-srcdir", "nosuch", "-renameto", "b");
			Assert.Equal(1, code);
			Assert.Contains("Source Directory nosuch/ does not exist.", output);
			Assert.True(ws.Exists("a.txt"));
		}
	}
}
