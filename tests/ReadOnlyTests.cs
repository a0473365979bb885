/*
 * Each data row runs one tool on a single read-only file under ro. The test then checks both the
 * new contents and that the read-only attribute is still set.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tools.Tests
{
	/// <summary>The tools that rewrite a file in place leave a read-only file read-only.</summary>
	public class ReadOnlyTests
	{
		/// <summary>
		/// Each row gives the tool folder, the file name, the contents before and after, and extra
		/// options; "-srcdir ro" is put in front of them. The dorviBex row needs no options, since
		/// by default it edits .htm links.
		/// </summary>
		[Theory]
		[InlineData("001_norveTix", "x.txt", "Hello\r\n", "Hello\n", new[] { "-fname", "*.txt" })]
		[InlineData("010_belmeMex", "x.txt", "Hello\r\n", "Bye\r\n", new[] { "-find", "Hello", "-replace", "Bye", "-casesens", "-fname", "*.txt" })]
		[InlineData("007_dorviBex", "x.htm", "<a href=\"A.HTM\">", "<a href=\"a.htm\">", new string[0])]
		public void RewritesInPlaceAndKeepsReadOnly(string tool, string name, string before, string after, string[] options)
		{
			using Workspace ws = new Workspace();
			ws.Write("ro/" + name, before);
			File.SetAttributes(ws.PathOf("ro/" + name), FileAttributes.ReadOnly);

			var (code, _) = ws.Run(tool, new[] { "-srcdir", "ro" }.Concat(options).ToArray());

			Assert.Equal(0, code);
			Assert.Equal(after, ws.Read("ro/" + name));
			// Masking with ReadOnly compares only that attribute bit and ignores any others.
			Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(ws.PathOf("ro/" + name)) & FileAttributes.ReadOnly);
		}
	}
}
