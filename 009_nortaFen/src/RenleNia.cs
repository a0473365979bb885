/*
 * Parses command-line switches into source and destination folders, a find regex and a replacement
 * pattern, then passes them to RenameFiles. RenameFiles walks one folder, and with -r each
 * subfolder by recursion, moving every file whose name matches to its regex-replaced name in the
 * destination. A count passed by reference through the recursive calls totals the matched files
 * for the final report. getRegex keeps one Regex per pattern text in a static table, so the same
 * object is reused for every file and folder. Any caught failure ends with exit code 1, while help
 * and success return 0.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace nortaFen
{
	class RenleNia
	{
	
		private const string VERSION = "1.0";
		private const string NamePattern = "*.*";
		/// <summary>
		/// Keyed by pattern text only, with the options left out of the key; every call in one run
		/// passes the same options, because the case flag never changes.
		/// </summary>
		private static Hashtable regexCache = new Hashtable();

		[STAThread]
		static int Main(string[] args)
		{

			System.Console.WriteLine("Bulk file rename tool version " + VERSION + ". Copyright 2008 - welriria.com");
			string iSourceDir = "." + Path.DirectorySeparatorChar;
			string iDestDir = "." + Path.DirectorySeparatorChar;

			// The default pattern matches a whole name and captures it as $1, so with -renameto
			// "old_$1" alone, "a.txt" would become "old_a.txt".
			string iFindText = "^(.*)$";
			string iRenameTo = "";

			// Set when a switch takes the next argument as its value, so that value is not read as
			// a switch.
			bool bSkipNextParam = false;
			bool bCaseSensitive = false;
			bool bDestDirSpecified = false;

			bool bRecursive = false;

			int i = args.Length;

			if (i == 0)
			{
				DisplayHelp();
				return 0;
			}

			try
			{

			
				// Unknown arguments match no branch and are ignored. A value switch given last,
				// with nothing after it, is also ignored and keeps its default.
				for (int j = 0; j < i; j++)
				{
				
					if (bSkipNextParam) 
					{
						bSkipNextParam = false;
				
					}
					else if (args[j].Equals("-casesens"))
					{
						bCaseSensitive = true;
					}
					else if (args[j].Equals("-r"))
					{
						bRecursive = true;
					}
					else if (args[j].Equals("-renamefrom"))
					{
						if (j<(i-1))
						{
							iFindText = args[j+1];
							bSkipNextParam = true;

							Console.WriteLine("File name pattern to rename: " + iFindText);
						}
					}
					else if (args[j].Equals("-renameto"))
					{
						if (j<(i-1))
						{
							iRenameTo = args[j+1];
							bSkipNextParam = true;

							Console.WriteLine("Rename files to this pattern: " + iRenameTo);
						}
					}
					else if (args[j].Equals("-srcdir"))
					{

						if(j<(i-1))
						{
							try
							{
								iSourceDir = args[j+1];
								// The separator matters because RenameFiles builds paths by plain
								// string concatenation, so "docs" becomes "docs/" and "docs/" +
								// "a.txt" is then a valid path.
								if (!iSourceDir.EndsWith("/") && !iSourceDir.EndsWith("\\"))
								{
									iSourceDir += Path.DirectorySeparatorChar;
								}
								if (!System.IO.Directory.Exists(iSourceDir))
									{
									Console.WriteLine("Source Directory " + iSourceDir + " does not exist. Please provide a valid directory of source files.");
									return 1;
								}
							}					
							catch (Exception e1)
							{
								Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. " + e1.Message);
								return 1;
							}
							bSkipNextParam = true;							
							}
					}
					else if (args[j].Equals("-destdir"))
					{

						if (j < (i-1))
						{

							try
								{

									iDestDir = args[j+1];
									if (!iDestDir.EndsWith("/") && !iDestDir.EndsWith("\\"))
									{
										iDestDir += Path.DirectorySeparatorChar;
									}
									// Set before the existence check, so a folder created just
									// below still counts as given.
									bDestDirSpecified = true;
									if (!System.IO.Directory.Exists(iDestDir))
									{
										Console.WriteLine("Destination Directory " + iDestDir+ " does not exist.");
										try{ System.IO.Directory.CreateDirectory(iDestDir);
										Console.WriteLine("Created Destination Directory " + iDestDir);
									}
									catch (Exception e)
									{
									Console.WriteLine("Unable to create Destination Directory " + iDestDir + " Error was: " + e.Message);
									return 1;
									}
								}
								}
								catch (Exception e)
								{
								Console.WriteLine("Invalid Destination Directory. Please provide valid directory for destination files. Error was: " + e.Message);
								return 1;
							}

							bSkipNextParam = true;	
						
						}
					}
					else if (args[j].Equals("-?") || args[j].Equals("-help"))
					{
						DisplayHelp();
						return 0;
					}

				}	

				if (iFindText == null || iFindText.Length == 0)
				{
					Console.WriteLine("-renamefrom is empty string. Assuming ^(.*)$ regular expression pattern.");
					return 1;
				}

				if (iRenameTo==null || iRenameTo.Length==0)
				{
					Console.WriteLine("-renameto cannot be empty string.");
					Console.WriteLine("Please specify a file name regular expression string. -help for help. Exiting.");
					return 1;
				}

				// Without -destdir, files are renamed in place.
				if (!bDestDirSpecified)
				{
					iDestDir = iSourceDir;
				}

				int iProcessedCount = 0;
				RenameFiles(iSourceDir,iDestDir,iFindText,iRenameTo,bCaseSensitive,bRecursive,ref iProcessedCount);

				Console.WriteLine(Convert.ToString(iProcessedCount) + " number of files were renamed.");

			}
		
			catch (Exception er)
			{
				Console.WriteLine(er.Message);
				return 1;
			}

			Console.WriteLine("Done.");
			return 0;
		

		}


		//source and destination dir parameters should have a trailing separator. Recursive param tells whether to search sub directories too.								
		// FromName is regular expression name of files to find, which is obtained by using RegEx class in .NET
		//	ToName is the new replacement name for the files which can use the regular expression Groups captured by $1, $2 and so on.

		static private void RenameFiles(string iSourceDir, string iDestDir, string FromName, string ToName,  bool iCaseMatters, bool Recursive, ref int ProcessedCount)
		{

			Console.WriteLine("Processing Source Directory " + iSourceDir);
			Console.WriteLine("Destination Directory is " + iDestDir);
			if (!System.IO.Directory.Exists(iDestDir))
			{
				Console.WriteLine("Destination Directory " + iDestDir+ " does not exist.");
				System.IO.Directory.CreateDirectory(iDestDir);
				Console.WriteLine("Created Destination Directory " + iDestDir);
			}
				
			// "*.*" lists files in this folder only; subfolders are reached later through
			// recursion.
			string[] filenames = Directory.GetFiles(iSourceDir,NamePattern);
			foreach (string filename in filenames)
			{

				string shortname = filename;

				// GetFiles returns paths prefixed with the folder as given, so stripping that
				// prefix leaves the bare name the regex is tested against, e.g. "./report_1.txt"
				// leaves "report_1.txt".
				if (shortname.StartsWith(iSourceDir))
				{
					shortname = shortname.Substring(iSourceDir.Length);
				}

				RegexOptions options = RegexOptions.Multiline | RegexOptions.Compiled;
				if (!iCaseMatters)
				{
					options |= RegexOptions.IgnoreCase;
				}

				// The Regex built on the first call is reused for every later file and folder.
				Regex myregex = getRegex(FromName,options);
				if (myregex.IsMatch(shortname))
				{

					FileInfo fi1 = new FileInfo(iSourceDir + shortname);

					Console.WriteLine("Processing File " + iSourceDir + shortname);

					// Replace substitutes the captured groups into each match, so with
					// "(report)_[0-9]*.txt" and "$1.txt", "report_12.txt" becomes "report.txt";
					// any part of the name outside the match is kept.
					string newname = myregex.Replace(shortname,ToName);		

					// A file whose name stays the same is still moved when a destination
					// directory is given.
					if (!newname.Equals(shortname) || !Path.GetFullPath(iSourceDir).Equals(Path.GetFullPath(iDestDir)))
					{
						// Comparing the lowercased names separates a real rename from a change of
						// case only, which matters on file systems that ignore case.
						if (!newname.ToLower().Equals(shortname.ToLower()))
						{
							// The names differ by more than case
					
							if (System.IO.File.Exists(iDestDir +newname))
							{
								Console.WriteLine("Copying file to: " +iDestDir + newname);
								fi1.CopyTo(iDestDir + newname, true);
								fi1.Delete();
							}
							else
							{
								Console.WriteLine("Renaming file to: " + iDestDir + newname);
								fi1.MoveTo(iDestDir+newname);
							}
						}
						else
						{
							// The names differ only in case
							// We have to rename only if source and destination are different

							if (iSourceDir.ToLower().Equals(iDestDir.ToLower()))
							{
								Console.WriteLine("Renaming file to: " + iDestDir + newname);
								fi1.MoveTo(iDestDir+newname);
							}
							else
							{
								if (System.IO.File.Exists(iDestDir +newname))
								{
									Console.WriteLine("Copying file to: " +iDestDir + newname);
									fi1.CopyTo(iDestDir + newname, true);
									fi1.Delete();
								}
								else
								{
									Console.WriteLine("Renaming file to: " + iDestDir + newname);
									fi1.MoveTo(iDestDir+newname);
								}
							}
						}

					}
					// Every matching file is counted, including ones whose new name equals the old
					// one in the same folder and so were not touched.
					ProcessedCount += 1;
					
				}	

			}

			if (Recursive)
			{
				// Each subfolder is mirrored under the destination with the same relative name;
				// the recursive call creates that destination folder at its start if it is
				// missing.
				string[] dirnames = Directory.GetDirectories(iSourceDir);
				foreach (string dirname in dirnames)
				{
					string shortname = dirname;

					if (shortname.StartsWith(iSourceDir))
					{
						shortname = shortname.Substring(iSourceDir.Length);
					}

			
					// ProcessedCount is passed by ref, so matches at every depth add into Main's
					// single counter.
					RenameFiles(iSourceDir + shortname + Path.DirectorySeparatorChar,iDestDir + shortname + Path.DirectorySeparatorChar,FromName,ToName,iCaseMatters, Recursive,ref ProcessedCount);
				}

			}


		}

		/// <summary>
		/// Printed when no arguments are given or on -? or -help, after which Main returns 0.
		/// </summary>
		private static void DisplayHelp()
		{
			
			Console.WriteLine("This program renames files whose name matches a regular expression places the output files in a separate directory if such directory is specified.");
			Console.WriteLine();
			Console.WriteLine("Command line parameters are:");
			Console.WriteLine();
			Console.WriteLine("-srcdir      <adirectory>  Directory of the original files. By default, this is the current directory.");
			Console.WriteLine();
			Console.WriteLine("-destdir     <adirectory>  Destination directory to move the renamed files. By default, this is the source directory. The source files will be renamed if a different destination directory is not specified. If a destination directory is specified, then the files will be moved there.");
			Console.WriteLine();
			Console.WriteLine("-renameto    <atext>     New file name. Captured regular expression groups can be used as $1, $2 and so on. For example: $1.txt");
			Console.WriteLine();
			Console.WriteLine("-renamefrom  <apattern>  The file name pattern to find to rename. For example: (report)_[0-9]*.txt");
			Console.WriteLine();
			Console.WriteLine("-casesens  This flag means search is case sensitive.");
			Console.WriteLine();
			Console.WriteLine("-r         Recursively process sub directories.");

		}
	

		private static Regex getRegex(string str,RegexOptions options) 
		{
			// The Hashtable indexer yields null for a missing key, which marks a cache miss.
			Regex r = (Regex)regexCache[str];
			if (r == null) 
			{
				// An invalid pattern throws here; the exception reaches Main's outer catch, which
				// prints its message and returns 1.
				r = new Regex(str,options);
				regexCache.Add(str,r);
			} 

			return r;
		}

	
	}
}
