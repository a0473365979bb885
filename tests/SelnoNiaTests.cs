/*
 * Checks the tool that removes, or with -replace substitutes, characters not allowed in XML, both
 * raw and written as numeric references. It writes NAME.fixed beside the input and leaves the
 * input untouched. The tests cover decimal and hex references, -encoding, characters above FFFF,
 * and option and file errors.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Tools.Tests
{
	public class SelnoNiaTests
	{
		const string Tool = "006_selnoNia";

		[Fact]
		public void RemovesInvalidCharsAndReferencesIntoFixedFile()
		{
			using Workspace ws = new Workspace();
			// Two items are removed: the reference "&#1;" and the raw U+0001. "&#65;" is a valid
			// character and stays, and the malformed "&#;" and "&# no end" are left as written.
			ws.Write("a.xml", "<a>x&#1;y\u0001z&#65;</a>\n<b>ok &#; &# no end</b>\n");

			var (code, output) = ws.Run(Tool, "a.xml");

			Assert.Equal(0, code);
			Assert.Contains("2 number of invalid xml characters were removed.", output);
			Assert.Contains("Output written to a.xml.fixed file.", output);
			Assert.Equal("<a>xyz&#65;</a>\n<b>ok &#; &# no end</b>\n", ws.Read("a.xml.fixed"));
			Assert.Equal("<a>x&#1;y\u0001z&#65;</a>\n<b>ok &#; &# no end</b>\n", ws.Read("a.xml"));
		}

		[Fact]
		public void ReplacesInTheGivenEncoding()
		{
			using Workspace ws = new Workspace();
			File.WriteAllBytes(ws.PathOf("w.xml"), Encoding.Latin1.GetBytes("<a>\u0080\u0001&#2;</a>"));

			// &#2; and the raw U+0001 are each replaced by "_". The expected bytes show that a
			// trailing newline is added to the output.
			var (code, output) = ws.Run(Tool, "-encoding", "windows-1252", "-replace", "_", "w.xml");

			Assert.Equal(0, code);
			Assert.Contains("2 number of invalid xml characters were replaced.", output);
			// 0x80 is the euro sign in windows-1252 and is written back as the same byte.
			Assert.Equal(Encoding.Latin1.GetBytes("<a>\u0080__</a>\n"), File.ReadAllBytes(ws.PathOf("w.xml.fixed")));
		}

		[Fact]
		public void ReadsHexadecimalReferences()
		{
			using Workspace ws = new Workspace();
			// &#x1; and &#2; are invalid. &#xE9; and &#65; are valid and stay, and hex digits may
			// be upper case.
			ws.Write("h.xml", "<a>x&#x1;y&#xE9;z&#65;&#2;</a>");

			var (code, output) = ws.Run(Tool, "h.xml");
			Assert.Equal(0, code);
			Assert.Contains("2 number of invalid xml characters were removed.", output);
			Assert.Equal("<a>xy&#xE9;z&#65;</a>\n", ws.Read("h.xml.fixed"));

			(code, output) = ws.Run(Tool, "-replace", "?", "h.xml");
			Assert.Equal(0, code);
			// With -replace, each replacement sits exactly where the removed character or
			// reference stood.
			Assert.Equal("<a>x?y&#xE9;z&#65;?</a>\n", ws.Read("h.xml.fixed"));
		}

		[Fact]
		public void KeepsCharactersAboveFFFF()
		{
			using Workspace ws = new Workspace();
			// The raw emoji, &#65536; and &#x1F600; lie above FFFF and are kept. &#xD800;, a
			// surrogate code point, and &#xFFFF; are the two removed.
			ws.Write("e.xml", "<a>smile \U0001F600 caf\u00E9 &#65536;&#x1F600;&#xD800;&#xFFFF;</a>\n");

			var (code, output) = ws.Run(Tool, "e.xml");

			Assert.Equal(0, code);
			Assert.Contains("2 number of invalid xml characters were removed.", output);
			Assert.Equal("<a>smile \U0001F600 caf\u00E9 &#65536;&#x1F600;</a>\n", ws.Read("e.xml.fixed"));
		}

		[Fact]
		public void RejectsOptionsWithoutValuesAndMissingFile()
		{
			using Workspace ws = new Workspace();

			// An option given without its value exits with 1.
			var (code, output) = ws.Run(Tool, "-encoding");
			Assert.Equal(1, code);
			Assert.Contains("-encoding requires character encoding name.", output);

			(code, output) = ws.Run(Tool, "-replace");
			Assert.Equal(1, code);
			Assert.Contains("-replace requires a string", output);

			(code, output) = ws.Run(Tool, "nosuch.xml");
			Assert.Equal(1, code);
			Assert.Contains("Error:", output);
		}
	}
}
