/*
 * Checks the splitting tool, which cuts a file into parts of -numlines lines each. Parts are named
 * by putting _1, _2 and so on before the extension, and the number of parts is printed. The tests
 * also check that bad or missing options and a missing file exit with 1.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Tools.Tests
{
	public class DrataZoTests
	{
		const string Tool = "005_drataZo";

		[Fact]
		public void SplitsIntoNumberedParts()
		{
			using Workspace ws = new Workspace();
			File.WriteAllBytes(ws.PathOf("web.log"), Encoding.Latin1.GetBytes("1\n2\n3\n4\ncaf\u00e9\n"));

			// Five lines split by two give parts of 2, 2 and 1 lines: web_1.log, web_2.log and
			// web_3.log.
			var (code, output) = ws.Run(Tool, "-fname", "web.log", "-numlines", "2");

			Assert.Equal(0, code);
			Assert.Contains("3 number of files were created.", output);
			Assert.Equal("1\n2\n", ws.Read("web_1.log"));
			Assert.Equal("3\n4\n", ws.Read("web_2.log"));
			// A file in a single-byte code page keeps its bytes.
			Assert.Equal(Encoding.Latin1.GetBytes("caf\u00e9\n"), File.ReadAllBytes(ws.PathOf("web_3.log")));
		}

		[Fact]
		public void ExactMultipleMakesNoEmptyPartAndNameWithoutDotGetsSuffix()
		{
			using Workspace ws = new Workspace();
			// Four lines split by two give exactly two parts, and a name with no dot gets the
			// number at its end.
			ws.Write("data", "1\n2\n3\n4\n");

			var (code, output) = ws.Run(Tool, "-fname", "data", "-numlines", "2");

			Assert.Equal(0, code);
			Assert.Contains("2 number of files were created.", output);
			Assert.Equal("3\n4\n", ws.Read("data_2"));
			Assert.False(ws.Exists("data_3"));
		}

		[Fact]
		public void RejectsBadNumberMissingNameAndMissingFile()
		{
			using Workspace ws = new Workspace();

			var (code, output) = ws.Run(Tool, "-fname", "web.log", "-numlines", "ten");
			Assert.Equal(1, code);
			Assert.Contains("'ten' is not a valid number.", output);

			(code, output) = ws.Run(Tool, "-numlines", "2");
			Assert.Equal(1, code);
			Assert.Contains("-fname (files to process) must be specified.", output);

			(code, output) = ws.Run(Tool, "-fname", "nosuch.log");
			// For a missing file, only the exit code and the file name in the message are checked.
			Assert.Equal(1, code);
			Assert.Contains("nosuch.log", output);
		}
	}
}
