using System;
using System.IO;
using System.Text;

namespace selnoNia
{
	class XmlCharFix
	{
		static int Main(string[] args)
		{
			// Help is shown only when "-?" or "-help" is the sole argument. Otherwise it is taken
			// as the file name.
			if (args.Length == 1)
			{
				if ("-?".Equals(args[0]) || "-help".Equals(args[0]))
				{
					DisplayHelp();
					return 0;
				}
			}
			string encoding = null;
			int pos = 0;

			if (args.Length > 0)
			{
				// The options are positional. -encoding is only recognised as the first argument,
				// and -replace only directly after it or first.
				if (args[pos] == "-encoding")
				{
					if (args.Length > 1)
					{
						encoding = args[++pos];
						pos++;
					}
					else
					{
						Console.WriteLine("-encoding requires character encoding name.");
						return 1;
					}
				}
			}
			else
			{
				DisplayHelp();
				return 1;
			}

			string replacement = null;
			if (pos < args.Length)
			{
				if (args[pos] == "-replace")
				{
					if (pos + 1 < args.Length)
					{
						replacement = args[++pos];
						pos++;
					}
					else
					{
						Console.WriteLine("-replace requires a string that will replace invalid characters.");
						return 1;
					}
				}
			}
			else
			{
				DisplayHelp();
				return 1;
			}

			string fileName = null;
			if (pos < args.Length)
			{
				fileName = args[pos];
			}
			else
			{
				DisplayHelp();
				return 1;
			}

			try
			{
				int count = FixXml(fileName, encoding, replacement);
				if (replacement == null)
				{
					Console.WriteLine(count + " number of invalid xml characters were removed.");
				}
				else
				{
					Console.WriteLine(count + " number of invalid xml characters were replaced.");
				}
				Console.WriteLine("Done.");
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error:");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
				return 1;
			}
			return 0;
		}

		static int FixXml(string fileName, string encoding, string replacement)
		{
			int InvalidCount = 0;
			// Makes the Windows code pages (windows-1252 and others) known to Encoding.GetEncoding.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			StreamReader sr;
			if (encoding != null)
			{
				sr = new StreamReader(fileName, Encoding.GetEncoding(encoding));
			}
			else
			{
				// Without -encoding, the reader detects a byte order mark and falls back to UTF-8.
				sr = new StreamReader(fileName, true);
			}

			try
			{
				StreamWriter sw;
				if (encoding != null)
				{
					// The same encoding is used for input and output, so the written bytes match
					// the source encoding.
					sw = new StreamWriter(fileName + ".fixed", false, Encoding.GetEncoding(encoding));
				}
				else
				{
					// The default StreamWriter writes UTF-8 with no byte order mark, whatever the
					// input encoding was.
					sw = new StreamWriter(fileName + ".fixed");
				}
			
				try
				{
					string line;
					int LineNum = 0;
				
					// ReadLine strips line endings and WriteLine writes Environment.NewLine, so
					// line endings in the output follow the platform, not the input.
					while ((line = sr.ReadLine()) != null)
					{
						bool OutputChanged = false;
						LineNum++;
						// Any line containing "&#" is always rewritten through FixLine, even when
						// every reference in it turns out valid. Other lines are scanned first,
						// and only the first invalid char triggers FixLine, which then handles and
						// counts every invalid char on the line.
						if (line.Contains("&#"))
						{
							line = FixLine(LineNum, line, replacement, ref InvalidCount);
							sw.WriteLine(line);
							OutputChanged = true;
						}
						else
						{
							for (int i = 0, length = line.Length; i < length; i++)
							{
								if (IsInvalidChar(line[i]))
								{
									line = FixLine(LineNum, line, replacement, ref InvalidCount);
									sw.WriteLine(line);
									OutputChanged = true;
									break;
								}
							}
							
							if (!OutputChanged)
							{
								sw.WriteLine(line);
							}
						}
					}
				}
				finally
				{
					Console.WriteLine("Output written to " + fileName + ".fixed file.");
					sw.Close();
				}
			}
			finally
			{
				// The writer is closed in its own finally before the reader, so both are closed
				// even when processing throws.
				sr.Close();
			}

			return InvalidCount;
		}

		static string FixLine(int LineNum, string line, string replacement, ref int InvalidCount)
		{
			int pos;
			int newpos;
			int length = line.Length;
			StringBuilder newline = new StringBuilder(length);

			// First pass to check xml numeric entities for invalid characters. 
		
			pos = 0;
			// An "&#" with no later ';' ends this pass, and the rest of the line is copied
			// unchanged for the second pass to scan.
			while (pos < length && (newpos = line.IndexOf("&#", pos)) != -1)
			{
				int EndSeqPos = line.IndexOf(';', newpos);

				if (EndSeqPos == -1)
				{
					break;
				}

				// Copy non-encoded part to newline

				newline.Append(line.Substring(pos, (newpos - pos)));

				newpos += 2;	// move past &#

				// This is the text between "&#" and ';'. For "a&#1;b" it is "1", and for "a&#x1;b"
				// it is "x1", read as hexadecimal; both give character 0x1. That character is
				// invalid, so the reference is dropped or replaced and the count rises by 1.
				string entity = line.Substring(newpos, (EndSeqPos - newpos));

				// If Entity leads to invalid char, don't add to output,
				// otherwise the numeric entity is kept as it is, as is text that is not a number
				// ("&#;").

				int character;
				bool isNumber = entity.StartsWith('x') ? int.TryParse(entity.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out character) : int.TryParse(entity, out character);

				if (isNumber && IsInvalidChar(character))
				{
					InvalidCount++;

					if (replacement != null)
					{
						newline.Append(replacement);
					}
					Console.WriteLine("Invalid character found on line " + LineNum);
					Console.WriteLine("&#" + entity + "; describes an invalid character.");
				}
				else
				{
					newline.Append("&#" + entity + ";");
				}
			
				pos = EndSeqPos + 1;
			}

			// copy remainder of input line to output

			if (pos < length)
			{
				newline.Append(line.Substring(pos));
			}

			// The second pass runs on the output of the first, so replacement text is scanned too,
			// and every invalid char in it is counted again. A kept reference such as "&#65;" is
			// made only of valid chars and passes through unchanged.
			line = newline.ToString();
			length = line.Length;
			newline.Length = 0;
		
			// Second pass to remove invalid characters
			// or replace invalid chracters with some text
		
			for (int i = 0; i < length; i++)
			{
				// A surrogate pair is one character from U+10000 to U+10FFFF, which is valid.
				if (char.IsSurrogatePair(line, i))
				{
					newline.Append(line, i++, 2);
				}
				else if (IsInvalidChar(line[i]))
				{
					InvalidCount++;

					if (replacement != null)
					{
						newline.Append(replacement);
					}
					Console.WriteLine("Invalid character found on line " + LineNum);
					int utf = line[i];
					Console.WriteLine("Character number " + utf + " describes an invalid character.");
				}
				else
				{
					newline.Append(line[i]);
				}
			}

			return newline.ToString();
		}

		/// <summary>
		/// Invalid means every character outside tab, LF, CR, 0x20 to 0xD7FF, 0xE000 to 0xFFFD and
		/// 0x10000 to 0x10FFFF, so lone surrogate halves, 0xFFFE and 0xFFFF all count as invalid.
		/// </summary>
		private static bool IsInvalidChar(int current)
		{
		
			if (current == 0x9)
				return false;
			if (current == 0xa)
				return false;
			if (current == 0xd)
				return false;
			if (current >= 0x20 && current <= 0xd7ff)
				return false;
			if (current >= 0xe000 && current <= 0xfffd)
				return false;
			if (current >= 0x10000 && current <= 0x10ffff)
				return false;
		
			return true;
		}

		private static void DisplayHelp()
		{
			Console.WriteLine("Tool to remove/replace invalid XML characters from XML document. Copyright 2008 Toolmaker.example");
			Console.WriteLine("The characters removed are those listed as invalid characters in XML 1.0 spec.");
			Console.WriteLine("These are most of the control characters below ascii 32 and some other unicode ranges.");
			Console.WriteLine("Original file is not touched. Output will be saved to {filename}.fixed.");
			Console.WriteLine("\nParameters:\n");
			Console.WriteLine("[-encoding encname] [-replace text] afilename.xml");
			Console.WriteLine("\n-encoding (optional) is the character encoding of the input and output files. For example utf-8, which is a common encoding used for XML files.\n");
			Console.WriteLine("\n-replace (optional) is the text to replace each invalid character with. If not specified, invalid characters are removed.\n");
			Console.WriteLine("afilename.xml (required) is any file which might contain invalid xml characters that you wish to remove/replace.\n");
		}
	
	}
}
