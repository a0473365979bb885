/*
 * Checks the tool that changes the case of links inside pages and of file and folder names. The
 * tests cover lower case by default, upper case with -toupper, and -extensions limiting which
 * files are edited. They also cover -r for the whole tree, with edited and renamed counts printed
 * separately.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tools.Tests
{
	public class DorviBexTests
	{
		const string Tool = "007_dorviBex";

		[Fact]
		public void LowerCasesLinksAndRenamesWholeTree()
		{
			using Workspace ws = new Workspace();
			ws.Write("site/Index.HTML", "<a href=\"Sub/Other.htm\">Go</a><img src='Pic.GIF'>\n");
			ws.Write("site/Sub/Deep/A.TXT", "<a href=\"Keep.HTM\">");
			// A page saved in a single-byte code page keeps its bytes.
			File.WriteAllBytes(ws.PathOf("site/Sub/Other.htm"), Encoding.Latin1.GetBytes("<script>location = 'Index.HTML';</script> caf\u00e9\n"));

			// Two files are edited, Index.HTML and Other.htm, while A.TXT is renamed but its link
			// is kept, so .txt files are not edited by default. Index.HTML, Other.htm and A.TXT
			// make the three renamed files; the renamed folders are not part of that count.
			var (code, output) = ws.Run(Tool, "-srcdir", "site", "-r");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were edited.", output);
			Assert.Contains("3 number of files were renamed.", output);
			// Links in both double-quoted href and single-quoted src attributes are lowered.
			Assert.Equal("<a href=\"sub/other.htm\">Go</a><img src='pic.gif'>\n", ws.Read("site/index.html"));
			// The string assigned to location in a script is lowered too, and the Latin-1 é byte
			// is kept.
			Assert.Equal(Encoding.Latin1.GetBytes("<script>location = 'index.html';</script> caf\u00e9\n"), File.ReadAllBytes(ws.PathOf("site/sub/other.htm")));
			Assert.Equal("<a href=\"Keep.HTM\">", ws.Read("site/sub/deep/a.txt"));
			// Only "sub" remains in site, so the folder Sub was renamed, not copied.
			Assert.Equal(new[] { "sub" }, Directory.GetDirectories(ws.PathOf("site")).Select(Path.GetFileName));
		}

		[Fact]
		public void UpperCasesOnlyChosenExtensions()
		{
			using Workspace ws = new Workspace();
			ws.Write("site/page.htm", "<a href=\"x/y.htm\">");
			ws.Write("site/lib.js", "location = 'a.htm'");
			ws.Write("site/sub/deep/b.txt", "");

			// With -extensions htm, only page.htm is edited and lib.js keeps its contents.
			// page.htm, lib.js and b.txt make the three renamed files, and their folders are
			// upper-cased as well.
			var (code, output) = ws.Run(Tool, "-srcdir", "site", "-toupper", "-extensions", "htm", "-r");

			Assert.Equal(0, code);
			Assert.Contains("1 number of files were edited.", output);
			Assert.Contains("3 number of files were renamed.", output);
			Assert.Equal("<a href=\"X/Y.HTM\">", ws.Read("site/PAGE.HTM"));
			Assert.Equal("location = 'a.htm'", ws.Read("site/LIB.JS"));
			Assert.True(ws.Exists("site/SUB/DEEP/B.TXT"));
			Assert.False(Directory.Exists(ws.PathOf("site/sub")));
		}

		[Fact]
		public void RejectsMissingFolder()
		{
			using Workspace ws = new Workspace();

			var (code, output) = ws.Run(Tool, "-srcdir", "nosuch");

			Assert.Equal(1, code);
			// The folder is reported with a trailing slash added.
			Assert.Contains("Source Directory nosuch/ does not exist.", output);
		}
	}
}
