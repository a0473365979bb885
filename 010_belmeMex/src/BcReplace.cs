/*
 * Runs a command-line bulk find-and-replace over the files of one folder and, optionally, its
 * subfolders. Main parses the switches and checks that exactly one of a plain find text or a
 * regular expression is given. It then turns the user's placeholder tokens into quotes, tabs, CR
 * and LF, and calls ReplaceInFiles once. ReplaceInFiles reads each matching file in the encoding
 * GetFileEncoding picks and replaces either literally or through a Regex from the shared
 * regexCache. It writes changed files in place or into a parallel destination tree, recursing into
 * subfolders while adding written files to a by-ref count. The exit code is 0 on success or help
 * and 1 on an argument error or an uncaught failure.
 */
using System;
using System.Text.RegularExpressions;

namespace belmeMex
{
	/// <summary>
	/// All run state lives in locals and parameters except the static regex cache, which lasts for
	/// the whole process.
	/// </summary>
	class BcReplace
	{
		private const string VERSION = "1.0";
		/// <summary>
		/// Maps a pattern string to its built Regex, so each pattern built with
		/// RegexOptions.Compiled is created once per run instead of once per file; getRegex is the
		/// only code that reads or fills it.
		/// </summary>
		private static System.Collections.Hashtable regexCache = new System.Collections.Hashtable();
		[STAThread]
		static int Main(string[] args)
		{
			Console.WriteLine("Bulk file Find/Replace tool version " +
				VERSION + ". Copyright 2008 - toolvendor.example");
			// The default already ends in a separator, which is the form -srcdir and -destdir
			// enforce on user values.
			string lsSourceDir = "." + System.IO.Path.DirectorySeparatorChar; // current directory is default
			string lsDestDir = "." + System.IO.Path.DirectorySeparatorChar; // current directory is default
			string lsFindStr, lsRegexStr; 
			lsFindStr = null; // this is a simple find string
			lsRegexStr = null; // this is a regular expression string
			string lsReplaceStr ="";
			string lsDoubleQuotesStr = "";
			string lsTabStr = "";
			string lsCRStr = "";
			string lsLFStr = "";
			string lsFileNamePattern ="*.*";
			// Set by any switch that used the next argument as its value, so the loop skips that
			// value instead of reading it as a switch. It is set only when a value exists, so a
			// trailing "-find" with nothing after it is ignored.
			bool lbIgnoreNextParam = false;
			bool lbCaseMatters = false;
			bool lbRecursive = false;
			bool lbAlternateDestDir = false;
			int liArgsCount = args.Length;
			if(liArgsCount == 0)
			{
				DisplayHelp();
				return 0;
			}
			try
			{
                // Switches are matched exactly and case-sensitively. Any argument matching no
                // switch is skipped without a message, and a repeated switch keeps its last value.
                for (int i = 0; i < liArgsCount; i++)
				{
					if(lbIgnoreNextParam) 
					{ // ignore this paramter since it is a value for last parameter
						lbIgnoreNextParam = false;
						continue;
					}
					//case sensitivity?
					if(args[i].Equals("-casesens")) 
					{
						lbCaseMatters = true;
						continue;
					}
					//recursive?
					if(args[i].Equals("-r")) 
					{
						lbRecursive = true;
						continue;
					}
					// find string
					if(args[i].Equals("-find")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsFindStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to 'search for' is " + lsFindStr);
						}
						continue;
					}
					// regular expression pattern
					if(args[i].Equals("-regex")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsRegexStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Regular Expression to 'search for' is " + 
							  lsRegexStr);
						}
						continue;
					}
					// replace string
					if(args[i].Equals("-replace")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsReplaceStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to 'replace to' is " + lsReplaceStr);
						}
						continue;
					}
					// double quotes
					if(args[i].Equals("-quotes")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsDoubleQuotesStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to interpret as double quotes \" is " + 
								lsDoubleQuotesStr);
						}
						continue;
					}
					// tab
					if(args[i].Equals("-tab")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsTabStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to interpret as tab (\\t) character \" is " + 
								lsTabStr);
						}
						continue;
					}
					// carriage return
					if(args[i].Equals("-cr")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsCRStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to interpret as carriage return (\\r) character \" is " + 
								lsCRStr);
						}
						continue;
					}
					// new line
					if(args[i].Equals("-lf")) 
					{
						if (i + 1 < liArgsCount)
						{
							lsLFStr = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("Text to interpret as new line (\\n) character \" is " + 
								lsLFStr);
						}
						continue;
					}
					// file name pattern to search
					if (args[i].Equals("-fname"))
					{
						if (i + 1 < liArgsCount)
						{
							lsFileNamePattern = args[i + 1];
							lbIgnoreNextParam = true;
							Console.WriteLine("File name pattern is " + lsFileNamePattern);
						}
						continue;
					}
					// source directory
					if(args[i].Equals("-srcdir")) 
					{
						if (i + 1 < liArgsCount)
						{
							try
							{
								lsSourceDir = args[i + 1];
								// A separator is added because folder and file names are later
								// joined by plain concatenation. Example: "data" becomes
								// "data/".
								if(! lsSourceDir.EndsWith("/") && ! lsSourceDir.EndsWith("\\"))
								{
									lsSourceDir += System.IO.Path.DirectorySeparatorChar;
								}
								// A missing source folder ends the run with exit code 1 at once,
								// before any later switches are read.
								if(! System.IO.Directory.Exists(lsSourceDir)) 
								{
									Console.WriteLine("Source Directory " + 
										lsSourceDir + " does not exist. Please provide a valid directory of source files.");
									return 1;
								}
							}
							catch(Exception ex)
							{
								Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. " + 
									ex.Message);
								return 1;
							}
							lbIgnoreNextParam = true;
						}
						continue;
					}
					// destination directory
					if(args[i].Equals("-destdir")) 
					{
						if (i + 1 < liArgsCount)
						{
							try
							{
								lsDestDir = args[i + 1];
								if(! lsDestDir.EndsWith("/") && ! lsDestDir.EndsWith("\\"))
								{
									lsDestDir += System.IO.Path.DirectorySeparatorChar;
								}
								// Records that a separate destination was given; without it the
								// destination is set to the source after parsing, and files are
								// rewritten in place.
								lbAlternateDestDir = true;

								// Unlike the source, a missing destination is created here while
								// arguments are still being parsed, so it exists even if the
								// find/regex checks below then fail.
								if(! System.IO.Directory.Exists(lsDestDir)) 
								{
									Console.WriteLine("Destination Directory " + 
										lsDestDir + " does not exist.");
									try 
									{
										System.IO.Directory.CreateDirectory(lsDestDir);
										Console.WriteLine("Created Destination Directory " + 
											lsDestDir);
									}
									catch(Exception ex)
									{
										Console.WriteLine("Unable to create Destination Directory " + 
											lsDestDir + " Error was: " + ex.Message);
										return 1;
									}
								}
							}
							catch(Exception ex)
							{
								Console.WriteLine("Invalid Destination Directory. Please provide valid directory for destination files. Error was: " + 
									ex.Message);
								return 1;
							}
							lbIgnoreNextParam = true;
						}
						continue;
					}
					// ask for help
					if(args[i].Equals("-?") || args[i].Equals("-help")) 
					{
						// Help returns only when this switch is reached; switches before it have
						// already run, so an invalid -srcdir placed earlier still exits with 1.
						DisplayHelp();
						return 0;
					}
				}
				// Exactly one of -find and -regex must hold a non-empty value: this check rejects
				// neither being given, and the next one rejects both.
				if(lsFindStr == null || lsFindStr.Length == 0)
				{
					if(lsRegexStr == null || lsRegexStr.Length == 0)
					{
						Console.WriteLine("Text to 'search for' cannot be empty string.");
						Console.WriteLine("Please use -find or -regex parameter to specify a search string or a regular expression. -help for help. Exiting.");
						return 1;
					}
				}
				if((lsFindStr != null && lsFindStr.Length > 0) && 
				   (lsRegexStr != null && lsRegexStr.Length > 0))
				{
					Console.WriteLine("-find and -regex options cannot be specified together. Please use one or the other.");
					Console.WriteLine("Specify -help for help. Exiting.");
					return 1;
				}
				if(! lbAlternateDestDir)
				{
					// Assigning the same string makes the Equals tests in ReplaceInFiles treat the
					// run as in place.
					lsDestDir = lsSourceDir;
				}

				// Placeholder tokens are swapped in a fixed order: quotes, then tab, CR and LF.
				// Example: with -quotes QQ, a replace text of sayQQhiQQ becomes say"hi". The quote
				// token applies to the find, regex and replace texts.
				if(lsDoubleQuotesStr.Length > 0) 
				{
					lsReplaceStr = lsReplaceStr.Replace(lsDoubleQuotesStr, "\"");
					Console.WriteLine("After quotes escape, text to 'replace to' is " + lsReplaceStr);
					if(lsFindStr != null) 
					{
						lsFindStr = lsFindStr.Replace(lsDoubleQuotesStr, "\"");
						Console.WriteLine("Text to 'search for' is " + lsFindStr);
					}
					if (lsRegexStr != null) 
					{
						lsRegexStr = lsRegexStr.Replace(lsDoubleQuotesStr, "\"");
						Console.WriteLine("Text to 'search for' is " + lsRegexStr);
					}
				}

				// Tab, CR and LF tokens change only the find and replace texts; a regex is left as
				// typed and uses its own escapes such as \t.
				if(lsTabStr.Length > 0) 
				{
					lsReplaceStr = lsReplaceStr.Replace(lsTabStr, "\t");
					Console.WriteLine("After tab escape, text to 'replace to' is " + lsReplaceStr);
					if(lsFindStr != null) 
					{
						lsFindStr = lsFindStr.Replace(lsTabStr, "\t");
						Console.WriteLine("Text to 'search for' is " + lsFindStr);
					}
				}
				
				if(lsCRStr.Length > 0) 
				{
					lsReplaceStr = lsReplaceStr.Replace(lsCRStr, "\r");
					Console.WriteLine("After carriage return escape, text to 'replace to' is " + lsReplaceStr);
					if(lsFindStr != null) 
					{
						lsFindStr = lsFindStr.Replace(lsCRStr, "\r");
						Console.WriteLine("Text to 'search for' is " + lsFindStr);
					}
				}

				if(lsLFStr.Length > 0) 
				{
					lsReplaceStr = lsReplaceStr.Replace(lsLFStr, "\n");
					Console.WriteLine("After new line escape, text to 'replace to' is " + lsReplaceStr);
					if(lsFindStr != null) 
					{
						lsFindStr = lsFindStr.Replace(lsLFStr, "\n");
						Console.WriteLine("Text to 'search for' is " + lsFindStr);
					}
				}
				// Passed by ref so every recursive call adds to one total. Only files actually
				// written are counted, not those merely copied to the destination.
				int liProcessedFilesCount = 0;
				ReplaceInFiles(lsSourceDir, lsDestDir, lsFileNamePattern, lsFindStr, lsRegexStr,
					lsReplaceStr, lbCaseMatters, lbRecursive, ref liProcessedFilesCount);
				Console.WriteLine(Convert.ToString(liProcessedFilesCount) + " number of files were modified.");
			} 
			catch(Exception ex) 
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
			Console.WriteLine("Done.");
			return 0;
		}

		/// <summary>
		/// Handles one folder level: first each file matching iNamePattern, then, when Recursive is
		/// set, each subfolder by calling itself with both directories extended by the subfolder
		/// name. Both directory arguments must end with a separator because paths are joined by
		/// concatenation.
		/// </summary>
		private static void ReplaceInFiles(string iSourceDir, string iDestDir, string iNamePattern,
										   string iFindStr, string iRegexStr, 
										   string iToStr, bool iCaseMatters, bool Recursive,
										   ref int ProcessedCount)
		{
			Console.WriteLine("Processing Source Directory " + iSourceDir);
			Console.WriteLine("Destination Directory is " + iDestDir);
			// Needed mainly during recursion, since a subfolder of the destination tree does not
			// exist the first time it is reached.
			if(! System.IO.Directory.Exists(iDestDir)) 
			{
				Console.WriteLine("Destination Directory " + iDestDir + " does not exist.");
				System.IO.Directory.CreateDirectory(iDestDir);
				Console.WriteLine("Created Destination Directory " + iDestDir);
			}

			// GetFiles returns paths that begin with the folder text passed in. The prefix is cut
			// off to get a relative name that can be joined to either directory. Example:
			// iSourceDir "./" and file "./a.txt" give "a.txt".
			string[] files = System.IO.Directory.GetFiles(iSourceDir, iNamePattern);
			foreach (string file in files) 
			{
				string filename = file;
				if(filename.StartsWith(iSourceDir))
				{
					filename = filename.Substring(iSourceDir.Length);
				}
				System.IO.FileInfo loFileRef = new System.IO.FileInfo(iSourceDir + filename);
				Console.WriteLine("Processing File " + iSourceDir + filename);
				try
				{
					string contents = null;
					// Reading and writing with the same detected encoding keeps a non-UTF-8 file's
					// bytes unchanged outside the replaced text.
					System.Text.Encoding loEncoding = GetFileEncoding(iSourceDir + filename);
					System.IO.StreamReader ioStreamIn = 
						new System.IO.StreamReader(iSourceDir + filename, loEncoding);
					try
					{
						contents = ioStreamIn.ReadToEnd();
					}
					finally
					{
						ioStreamIn.Close();
					}
					// Regex mode always enters this block, while plain find mode enters only when
					// the text occurs in the file (in any case without -casesens); whether a
					// regex file is written is decided after matching.
					if((iFindStr != null && contents.IndexOf(iFindStr, iCaseMatters ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) > -1) || 
						iRegexStr != null)
					{
						// Zero means attributes were left alone; it is also zero for a file that
						// was only read-only, so the finally block below tests the flags instead.
						System.IO.FileAttributes lOrigAttrs = 0;
						// ReadOnly and Hidden are cleared only for in-place runs, so the writer
						// can overwrite the source file. With a separate destination the write
						// goes to another path and the source is left untouched.
						if((loFileRef.Attributes & System.IO.FileAttributes.ReadOnly) != 0 || 
							(loFileRef.Attributes & System.IO.FileAttributes.Hidden) != 0)
						{
							if(iDestDir.Equals(iSourceDir))
							{ // hidden or read only
								lOrigAttrs = loFileRef.Attributes & ~System.IO.FileAttributes.ReadOnly;
								lOrigAttrs = lOrigAttrs & ~System.IO.FileAttributes.Hidden;
								System.IO.File.SetAttributes(iSourceDir + filename, lOrigAttrs);
							}
						}
						string lsRegexStr = iRegexStr;
						if(iFindStr != null) 
						{
							if(! iCaseMatters) 
							{ //just convert the string to regular expression format
								// Case-insensitive plain find is turned into an escaped regex so
								// IgnoreCase can apply, with the find text taken literally. This
								// sets a local copy only, so each file and each recursive call
								// still gets the caller's null in find mode.
								lsRegexStr = System.Text.RegularExpressions.Regex.Escape(iFindStr);
							}
							else
							{
								// Case-sensitive plain find does an ordinary string replace and
								// skips the regex block, since lsRegexStr stays null here.
								contents = contents.Replace(iFindStr, iToStr);
							}
						}
						if(lsRegexStr != null) 
						{
							Console.WriteLine("Replacing regular expression pattern " +
								lsRegexStr);
							// Multiline lets ^ and $ match at every line break in the file.
							// Compiled pays off because getRegex reuses the same object for every
							// file.
							System.Text.RegularExpressions.RegexOptions loRegexOptions =
								System.Text.RegularExpressions.RegexOptions.Multiline |
								System.Text.RegularExpressions.RegexOptions.Compiled;
							if(! iCaseMatters)
								loRegexOptions = loRegexOptions |
									System.Text.RegularExpressions.RegexOptions.IgnoreCase;
							Regex loRegexObj = getRegex(lsRegexStr, loRegexOptions);
							// Testing IsMatch first separates an unchanged file from a changed
							// one; that result is carried on only by the null marker below.
							if(loRegexObj.IsMatch(contents))
							{
								// A plain find takes its replacement literally, so "$" is escaped.
								contents = loRegexObj.Replace(contents, iFindStr != null ? iToStr.Replace("$", "$$") : iToStr);
							}
							else
							{
								// Null contents marks "no match", so the write below is skipped,
								// the file is only copied to a separate destination, and it is not
								// counted as modified.
								contents = null;
							}
						}
						System.IO.StreamWriter ioStreamOut = null;
						try
						{
							if(contents != null) 
							{
								// Passing false for append truncates the target, so the new
								// contents fully replace any earlier file there, written in the
								// encoding detected for the source.
								string fileLocal = iDestDir + filename;
								ioStreamOut = 
									new System.IO.StreamWriter(fileLocal, false, loEncoding); 
								ioStreamOut.Write(contents);
								ProcessedCount++;
							}
							else if(! iSourceDir.Equals(iDestDir)) 
							{
								loFileRef.CopyTo(iDestDir + filename, true);
							}
						}
						finally
						{
							// FileInfo keeps the attributes it first read until Refresh is called,
							// so loFileRef.Attributes still returns the original flags here. They
							// are written back even when the write itself threw.
							if((loFileRef.Attributes & (System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden)) != 0 && iDestDir.Equals(iSourceDir)) 
							{
								System.IO.File.SetAttributes(iSourceDir + filename, 
									loFileRef.Attributes); // set original attrs back
							}
							// The writer is closed here so the file handle is released on both
							// success and failure.
							if(ioStreamOut != null)
							{
								ioStreamOut.Close();
							}
						}
					}
					else if(! iSourceDir.Equals(iDestDir)) 
					{ // no need to copy the file in place.
						loFileRef.CopyTo(iDestDir + filename, true);
					}
				}
				catch(Exception ex) 
				{
					// A failure on one file is reported and the loop moves on to the next file.
					// Errors from listing the folder itself are not caught here and end the run
					// through Main's catch.
					Console.WriteLine(ex.Message);
					Console.WriteLine(ex.StackTrace);
				}
			} //for each file
			if(Recursive) 
			{ // process sub directories
				// Same prefix trimming as for files. Example: source "./", subfolder "./sub" and
				// destination "out/" give "sub", then "./sub/" and "out/sub/".
				string[] dirs = System.IO.Directory.GetDirectories(iSourceDir);
				foreach (string dir in dirs)
				{
					string thissubdir = dir;
					if(thissubdir.StartsWith(iSourceDir)) 
					{
						thissubdir = thissubdir.Substring(iSourceDir.Length);
					}
 					ReplaceInFiles(iSourceDir + thissubdir + System.IO.Path.DirectorySeparatorChar, 
											iDestDir + thissubdir + System.IO.Path.DirectorySeparatorChar,
											iNamePattern,
											iFindStr, iRegexStr, iToStr, 
											iCaseMatters, Recursive, ref ProcessedCount);
				}
			}
		}

		/// <summary>
		/// A file that is not valid UTF-8 is read and written as Latin-1, which keeps every byte
		/// of a single-byte code page such as windows-1252 as it was.
		/// </summary>
		private static System.Text.Encoding GetFileEncoding(string fileName)
		{
			// Passing true for throwOnInvalidBytes makes bad UTF-8 raise DecoderFallbackException
			// instead of being replaced silently. Passing false for the BOM flag means saving with
			// this encoding writes no byte order mark.
			System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding(false, true);
			try
			{
				using(System.IO.StreamReader reader = new System.IO.StreamReader(fileName, utf8))
				{
					char[] buffer = new char[4096];
					// The whole file is decoded once only to test it, so every processed file is
					// read twice.
					while(reader.Read(buffer, 0, buffer.Length) > 0)
					{
					}
				}
				// A pure ASCII file passes here as UTF-8, and writing it back as UTF-8 gives the
				// same bytes.
				return utf8;
			}
			catch(System.Text.DecoderFallbackException)
			{
				return System.Text.Encoding.Latin1;
			}
		}

		/// <summary>
		/// Only prints usage text; Main calls it when there are no arguments or on -? or -help.
		/// </summary>
		static private void DisplayHelp()
		{
			Console.WriteLine("This program finds a given regular expression in a batch of files and replaces them with another string and places the output files in a separate directory if such directory is specified. The file size must be small enough to fit in available memory.");
			Console.WriteLine();
			Console.WriteLine("Command line parameters are:");
			Console.WriteLine();
			Console.WriteLine("-srcdir    <adirectory>   Directory of the original files. By default, this is the current directory.");
			Console.WriteLine();
			Console.WriteLine("-destdir   <adirectory>   Destination directory to save modified files. By default, this is the current directory. The source files will be over written.");
			Console.WriteLine();
			Console.WriteLine("-find      <atext>        This is the simple text to replace.");
			Console.WriteLine();
			Console.WriteLine("-regex     <atext>        This is the regular expression pattern to replace. You can use capturing groups as () and you can refer to these groups using $1, $2 etc syntax in the replacement text. You can also have escaped characters like \\t, \\r, \\n.");
			Console.WriteLine();
			Console.WriteLine("-replace   <atext>        Replace the text that was found with this one. Captured regular expression groups can be used as $1, $2 and so on.");
			Console.WriteLine();
			Console.WriteLine("-fname     <apattern>     The file name pattern to search, for example *.*");
			Console.WriteLine();
			Console.WriteLine("-casesens  This flag means search is case sensitive.");
			Console.WriteLine();
			Console.WriteLine("-quotes    <atext> is used to represent double quotes in the -find, -regex and -replace parameters. This is to help escaping quotes inside your command line parameters.");
			Console.WriteLine();
			Console.WriteLine("-tab       <atext> is used to represent tab (\\t) character in the -find and -replace parameters. This is to help escaping tab inside your command line parameters. Use regular expression escapes for -regex.");
			Console.WriteLine();
			Console.WriteLine("-cr        <atext> is used to represent carriage return (\\r) character in the -find and -replace parameters. This is to help escaping carriage return inside your command line parameters.  Use regular expression escapes for -regex.");
			Console.WriteLine();
			Console.WriteLine("-lf        <atext> is used to represent new line character (\\n) in the -find and -replace parameters. This is to help escaping new line inside your find parameters. Use regular expression escapes for -regex.");
			Console.WriteLine();
			Console.WriteLine("-r         Recursively process sub directories.");
		}

		private static Regex getRegex(string str, RegexOptions options)
		{
            // The cache key is the pattern alone. Options vary only with -casesens, which is fixed
            // for the whole run, so a cached entry always carries the options requested. Hashtable
            // returns null for a missing key, so a miss builds the Regex and stores it.
            Regex regex = (Regex)regexCache[str];
			if (regex == null)
			{
                // An invalid pattern throws here and nothing is cached; ReplaceInFiles catches the
                // error per file, so it is reported again for every file.
                regex = new Regex(str, options);
				regexCache.Add(str, regex);
			}

            return regex;
		}


	}
}
