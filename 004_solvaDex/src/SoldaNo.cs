/*
 * Reads every file that matches a name pattern in a source directory, and optionally in its
 * subdirectories, and writes to a destination directory only the lines that fully match a regular
 * expression. Main parses the flags and checks them, then makes one call to ReplaceInFiles, which
 * recurses through the subdirectories and counts the written files through a shared ref counter.
 * Each file is first scanned to choose between UTF-8 and Latin-1. Its kept lines are then written
 * to a temporary file, which is moved over the final name. Compiled Regex objects are shared
 * across all files through a static cache keyed by pattern text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
namespace solvaDex
{
	class SoldaNo
	{
		private const string VERSION = "1.0";

		[STAThread]
		static int Main(string[] args)
		{

			Console.WriteLine("Privavia tool version "+VERSION+". Copyright 2008 - toolmaker.example");
			Console.WriteLine("This tool eliminates text lines from text files based on regular expression patterns.");
			// Both defaults end in a separator because file paths are later built by plain string
			// concatenation, such as directory plus file name.
			string sourceDir = "." + Path.DirectorySeparatorChar;
			string destDir = "." + Path.DirectorySeparatorChar;
			string regexStr = null;

			string quote = "";
			string fnamePattern="*.*";
			bool skipNext = false;
			bool caseMatters = false;
			bool hasDestDir = false;
			bool recursive = false;

			int paramCount = args.Length;
			if (paramCount == 0) 
			{
				DisplayHelp();
				return 0;
			}

			try
			{
				for (int i=0; i<paramCount; i++)
				{
					// Set by a value flag so that its value, such as the pattern after -regex, is
					// not examined as a flag itself.
					if (skipNext)
					{
						skipNext = false;
						continue;
					}
					if (args[i].Equals("-casesens"))
					{
						caseMatters = true;
						continue;
					}

					if (args[i].Equals("-r"))
					{
						recursive = true;
						continue;
					}


					if (args[i].Equals("-regex"))
					{
						if (i<paramCount-1)
						{
							regexStr = args[i+1];
							skipNext = true;
							Console.WriteLine("Keep lines that match this Regular Expression : " + regexStr);
						}
					}

					if (args[i].Equals("-quotes"))
					{
						if (i<paramCount-1)
						{
							quote = args[i+1];
							skipNext = true;
							Console.WriteLine("Text to interpret as double quotes \" is " + quote);
						}
					}

					if (args[i].Equals("-fname"))
					{
						if (i<paramCount-1)
						{
							fnamePattern=args[i+1];
							skipNext = true;
							Console.WriteLine("File name pattern is " + fnamePattern);
						}
					}

					if (args[i].Equals("-srcdir"))
					{
						if (i<paramCount-1)
						{
							try
							{
								sourceDir = args[i+1];
								// Adds the separator that the concatenated paths in ReplaceInFiles
								// rely on.
								if (!sourceDir.EndsWith("/") && !sourceDir.EndsWith("\\"))
									sourceDir = sourceDir + Path.DirectorySeparatorChar;
								if (!Directory.Exists(sourceDir))
								{
									Console.WriteLine("Source Directory " + sourceDir + " does not exist. Please provide a valid directory of source files.");
									return 1;
								}	
						
							}
							catch(System.Exception ex)
							{
								Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. " + ex.Message);
								return 1;
							}
							skipNext = true;
						}
					}
					if (args[i].Equals("-destdir"))
					{
						if (i<paramCount-1)
						{
							try
							{
								destDir = args[i+1];
								if (!destDir.EndsWith("/") && !destDir.EndsWith("\\"))
								{
									destDir = destDir + Path.DirectorySeparatorChar;
								}
								// Set before the directory exists so that a newly created
								// directory still counts as given.
								hasDestDir = true;
								if (!Directory.Exists(destDir))
								{
									Console.WriteLine("Destination Directory " + destDir + " does not exist.");
									try
									{
										Directory.CreateDirectory(destDir);
										Console.WriteLine("Created Destination Directory " + destDir);
									}
									catch (System.Exception ex2)
									{
										Console.WriteLine("Unable to create Destination Directory " + destDir + " Error was: " + ex2.Message);
										return 1;
									}
								}
							}
							catch(System.Exception ex)
							{
								Console.WriteLine("Invalid Destination Directory. Please provide valid directory for destination files. Error was: " + ex.Message);
								return 1;
							}
							skipNext = true;
						}
					}

					// Help is checked in argument order, so an invalid -srcdir placed before -help
					// still returns 1 first.
					if (args[i].Equals("-?") || args[i].Equals("-help"))
					{
						DisplayHelp();
						return 0;
					}
				}
			
				if (regexStr == null || regexStr.Length == 0)
				{
					Console.WriteLine("Regular expression to match text lines cannot be empty string.");
					Console.WriteLine("Please use -regex parameter to specify a match pattern to qualify lines to keep. -help for help. Exiting.");
					return 1;
				}


				// With no -destdir, output goes back into the source directory and replaces the
				// original files.
				if (!hasDestDir)
				{
					destDir = sourceDir;
				}
				// Runs after the empty check. For example, with -quotes ' and -regex 'x', the
				// pattern becomes "x" with real double quotes.
				if (quote.Length > 0 && regexStr != null)
				{
					regexStr = regexStr.Replace(quote, "\"");
					Console.WriteLine("Text to 'search for' is " + regexStr);
				}

				// process the files.
				int processedCount=0;
				// processedCount is passed by ref so that the recursive calls for subdirectories
				// add to the same total.
				ReplaceInFiles(sourceDir, destDir, fnamePattern, regexStr, caseMatters, recursive, ref processedCount);
				Console.WriteLine(Convert.ToString(processedCount) + " number of files were modified.");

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
		/// Maps a pattern string to its compiled Regex for the whole run. Entries are never
		/// removed.
		/// </summary>
		static Hashtable regexCache = new Hashtable();

		/// <summary>
		/// Creates the destination directory if needed, then filters each matching file. A failure
		/// on one file is printed and the loop moves on to the next file.
		/// </summary>
		private static void ReplaceInFiles(string iSourceDir, string iDestDir, string iNamePattern, string iRegexStr, bool iCaseMatters, bool Recursive, ref int ProcessedCount)
		{
			Console.WriteLine("Processing Source Directory " + iSourceDir);
			Console.WriteLine("Destination Directory is " + iDestDir);
			if (!Directory.Exists(iDestDir))
			{
				Console.WriteLine("Destination Directory " + iDestDir + " does not exist.");
				System.IO.Directory.CreateDirectory(iDestDir);
				Console.WriteLine("Created Destination Directory " + iDestDir);
			}


			string[] sourceFiles = Directory.GetFiles(iSourceDir, iNamePattern);

			for(int i=0; i<sourceFiles.Length; i++)
			{
				string fname = sourceFiles[i];
				// Directory.GetFiles returns paths that start with the directory as given, so
				// stripping the prefix leaves the bare file name for building the destination
				// path.
				if (fname.StartsWith(iSourceDir))
				{
					fname = fname.Substring(iSourceDir.Length);
				}

				Console.WriteLine("Processing File " + iSourceDir + fname);

				try
				{
					// The temporary file sits next to the final file, so the later move or copy
					// stays within one directory.
					string tempName = GetTempName(iDestDir, fname);
					string line = null;
					// The encoding detection reads the whole file once more before this reader
					// opens it.
					Encoding encoding = GetFileEncoding(iSourceDir+fname);
					using (StreamReader sr = new StreamReader(iSourceDir+fname, encoding))
					{
						using (StreamWriter sw = new StreamWriter(iDestDir+tempName, false, encoding))
						{							
							// The pattern is forced to span the whole line, so a bare "abc" keeps
							// only lines equal to "abc" and not lines containing it. The group
							// makes the anchors hold for every alternative of "a|b". iRegexStr is
							// a parameter, so once anchored it stays anchored for later files and
							// for the recursive calls.
							if (!iRegexStr.StartsWith("^") || !iRegexStr.EndsWith("$"))
							{
								iRegexStr = "^(?:" + iRegexStr + ")$";
							}
							Regex rx = null;
							{
								RegexOptions options = RegexOptions.Compiled|RegexOptions.Singleline;
								if (!iCaseMatters)
								{
									options |= RegexOptions.IgnoreCase;
								}
								rx = getRegex(iRegexStr, options);
							}
							
							int acceptedLines=0;
                            while ((line = sr.ReadLine()) != null)
                            {
								// Each kept line is written with WriteLine, so the output uses the
								// platform line ending and the last line always ends with one.
								if (rx.IsMatch(line))									
								{
									acceptedLines++;
									sw.WriteLine(line);
								}
							}
							Console.WriteLine("Lines matched: " + acceptedLines);
						}
					}
					// Runs after both streams are closed, so the temporary file is complete and no
					// handle remains open. FileInfo.MoveTo fails when the target exists, so an
					// existing file is overwritten by copy and then the temporary file is deleted.
					FileInfo tempFile = new FileInfo(iDestDir+tempName);
					if (System.IO.File.Exists(iDestDir + fname))
					{
						// override
						tempFile.CopyTo(iDestDir + fname, true);
						tempFile.Delete();
					}
					else
					{
						// move
						tempFile.MoveTo(iDestDir + fname);
					}
					// Counts every file written, even one where every line matched and nothing was
					// removed.
					ProcessedCount++;
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
					Console.WriteLine(ex.StackTrace);
				}
			}

			// Mirrors the source tree: each subdirectory name is appended to both roots, and the
			// recursive call creates the destination subdirectory.
			if (Recursive)
            {
				string [] folders = Directory.GetDirectories(iSourceDir);
				for (int i=0; i<folders.Length; i++)
				{
					string folderName = folders[i];
					if (folderName.StartsWith(iSourceDir))
					{
						folderName = folderName.Substring(iSourceDir.Length);
					}
                    // create name of sub direcotry relative to caller.
					ReplaceInFiles(iSourceDir+folderName+Path.DirectorySeparatorChar, iDestDir+folderName+Path.DirectorySeparatorChar, iNamePattern, iRegexStr, iCaseMatters, Recursive, ref ProcessedCount);
				}			
			}
		}
		// A file that is not valid UTF-8 is read and written as Latin-1, which keeps every byte of
		// a single-byte code page such as windows-1252 as it was.
		private static Encoding GetFileEncoding(string FileName)
		{
			// No BOM is emitted when this encoding writes, and invalid byte sequences throw
			// DecoderFallbackException. The loop discards the characters it reads and exists only
			// to decode the whole file and trigger that exception.
			UTF8Encoding utf8 = new UTF8Encoding(false, true);
			try
			{
				using (StreamReader sr = new StreamReader(FileName, utf8))
				{
					char[] buffer = new char[4096];
					while (sr.Read(buffer, 0, buffer.Length) > 0)
					{
					}
				}
				return utf8;
			}
			catch (DecoderFallbackException)
			{
				return Encoding.Latin1;
			}
		}

		/// <summary>
		/// Appends the lowest free counter to the name. For "a.txt" it tries "a.txt0", then
		/// "a.txt1" if that file exists, and so on.
		/// </summary>
		private static string GetTempName(string DirName, string FileName)
		{
			int i=0;
			string tempName = FileName + i;
			while (File.Exists(DirName + tempName))
			{
				i++;
				tempName = FileName + i;
			}
			return tempName;
		}

		/// <summary>
		/// Prints the usage text that is shown when there are no arguments or when -? or -help is
		/// given.
		/// </summary>
		private static void DisplayHelp()
		{
			Console.WriteLine("This program removes all lines which does not match a regular expression from text files places the output files in a separate directory if such directory is specified. The file size must be small enough to fit in available memory.");
			Console.WriteLine();
			Console.WriteLine("Command line parameters are:");
			Console.WriteLine();
			Console.WriteLine("-srcdir    <adirectory>     Directory of the original files. By default, this is the current directory.");
			Console.WriteLine();
			Console.WriteLine("-destdir   <adirectory>     Destination directory to save modified files. By default, this is the current directory. The source files will be over written.");
			Console.WriteLine();
			Console.WriteLine("-regex     <atext>     This is the regular expression pattern to match lines to keep. If a line in the source file does not match this pattern, that line will not be copied to the destination file.");
			Console.WriteLine();
			Console.WriteLine("-fname     <apattern>  The file name pattern to search. Default is *.*");
			Console.WriteLine();
			Console.WriteLine("-casesens  This flag means search is case sensitive.");      
			Console.WriteLine();
			Console.WriteLine("-quotes    <chars> characters are used instead of double quotes in the -regex parameter. This is to help escaping quotes inside your command line parameters.");      
			Console.WriteLine();
			Console.WriteLine("-r         Recursively process sub directories.");      
		}

		static private Regex getRegex(string str, RegexOptions options)
		{
			// The Hashtable indexer returns null for a missing key, so each distinct pattern
			// string is compiled only the first time it is requested.
			Regex r = (Regex) regexCache[str];
			if (r == null)
			{ 
				r = new Regex(str, options)	;
				regexCache.Add(str, r);
			}
			return r;
		}
	}
}
