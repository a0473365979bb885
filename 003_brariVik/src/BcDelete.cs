using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace brariVik
{
	class BcDelete
	{
		private const string VERSION = "1.1";
		private const string NamePattern = "*";

		//cache for the regular expression evaluator
		static Hashtable regexCache = new Hashtable();

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			string srcDir = "." + Path.DirectorySeparatorChar;
			string PathNamePattern = null;
			bool paramEntered = false;
			bool iCaseMatters = false;
			bool Recursive = false;
			bool DeleteEmptyDirs = false;
			bool Verbose = false;

			System.Console.WriteLine("Bulk file delete tool version " + VERSION + ". Copyright 2010 - toolmaker.example");

			int len = args.Length;
			// With no arguments the tool only shows help and exits with 0.
			if(len == 0)
			{
				DisplayHelp();
				return 0;
			}

			try
			{
				//Loop through all the arguments
				for (int i=0; i<len; i++)
				{
					// Skips the argument already taken as the value of -filepath or -dir.
					if(paramEntered)
					{
						paramEntered = false;
						continue;
					}

					//Is case sensitive search for files (default is not case sensitive)
					if(args[i].Equals("-casesens"))
					{
						iCaseMatters = true;
					}
						//Recursively process sub directories
					else if (args[i].Equals("-r"))
					{
						Recursive = true;
					}
						//Report each processed directory and deleted file
					else if (args[i].Equals("-verbose"))
					{
						Verbose = true;
					}
						//Pay attention to the name pattern for the file
					else if(args[i].Equals("-filepath"))
					{
						// When -filepath is the last argument, it is ignored and the pattern stays
						// null, so the check after the loop exits with 1.
						if(i < (len - 1))
						{
							//update the PathNamePattern variable to the filepath/name
							PathNamePattern = args[i+1];
							paramEntered = true;
							System.Console.WriteLine("Path name pattern to delete: " + PathNamePattern);
						}
					}
						//Pay attention to DeleteEmptyDirs
					else if(args[i].Equals("-delemptydirs"))
					{
						DeleteEmptyDirs = true;
						System.Console.WriteLine("Delete empty directories: true");
					}
						//Update the source directory
					else if(args[i].Equals("-dir"))
					{
						if(i < (len - 1))
						{
							try
							{
								srcDir = args[i+1];
								// A separator is appended so that "x" becomes "x/". Paths
								// built by recursion follow the same form.
								if( !srcDir.EndsWith("/") && !srcDir.EndsWith("\\"))
								{
									srcDir = srcDir + Path.DirectorySeparatorChar;
								}

								//Check, if the directory exists or not
								if(!Directory.Exists(srcDir))
								{
									System.Console.WriteLine("Directory " + srcDir + " does not exist. Please provide a valid directory of files to delete.");
									return 1;
								}
							}
							catch (Exception exSource)
							{
								System.Console.WriteLine("Invalid Directory. Please provide valid directory to delete files from. " + exSource.Message);
								return 1;
							}
							paramEntered = true;
						}
					}
						//Need help listing command line arguments
					else if (args[i].Equals("-?") || args[i].Equals("-help"))
					{
						DisplayHelp();
						// Help ends the run at once, so arguments after it are never read. Any
						// other unrecognised argument is silently ignored.
						return 0;
					}
				}
				//Done processing arguments

				//Is there a pattern to process? If not, log a warning message
				if(PathNamePattern == null || PathNamePattern.Length == 0)
				{
					System.Console.WriteLine("-filepath is empty string. Specify regular expression pattern to delete matching files.");
					return 1;
				}
				if(srcDir == null || srcDir.Length == 0)
				{
					System.Console.WriteLine("-dir is empty string. Will use current directory to delete files from.");
					return 1;
				}

				//Delete relevant files
				int deletedCount=0;
				DeleteFiles(srcDir, PathNamePattern, DeleteEmptyDirs, Verbose, iCaseMatters, Recursive, ref deletedCount);

				System.Console.WriteLine(Convert.ToString(deletedCount) + " number of files were deleted.");
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
				return 1;
			}

			System.Console.WriteLine("Done.");
			return 0;
		}

		/// <summary>
		/// Walks one directory, deleting files whose name matches the pattern, and adds each
		/// deletion to ProcessedCount. Any IO exception ends the whole run, and Main then returns 1
		/// without printing the count.
		/// </summary>
		private static void DeleteFiles(String iSourceDir, String PathNamePattern, bool DeleteEmptyDirs, bool Verbose, Boolean iCaseMatters, bool Recursive, ref int ProcessedCount)
		{
			if(Verbose) System.Console.WriteLine("Processing Directory " + iSourceDir);

			//Get the list of files under this directory
			String [] fileList = Directory.GetFiles(iSourceDir, NamePattern);

			//Delete all the relevant files that we got from the directory
			foreach (String fileName in fileList)
			{
				String srcFilePathName = fileName;
				// The options are rebuilt for every file, but getRegex only uses them the first
				// time a pattern is cached.
				RegexOptions options = RegexOptions.Compiled | RegexOptions.Singleline;
				if (iCaseMatters == false)
				{
					options |= RegexOptions.IgnoreCase;
				}

				// Only the file name is matched, never its directory part. IsMatch is unanchored,
				// so pattern "tmp" also matches "a.tmp.bak".
				string pathOnly = Path.GetFileName(srcFilePathName);
				Regex r = getRegex(PathNamePattern, options);

				//Delete the file, if it matches the pattern expected
				if(r.IsMatch(pathOnly))
				{
					if(Verbose) System.Console.WriteLine("Deleting file: " + srcFilePathName);
					File.Delete(srcFilePathName);
					ProcessedCount++;
				}
			}

			// Subdirectories are handled before the empty check below. A child emptied and removed
			// by its own call no longer counts here, so its parent can be removed in the same
			// pass.
			if(Recursive == true)
			{
				//Process subdirectories, as well...
				String [] subDirs = Directory.GetDirectories(iSourceDir);
				foreach (string subDir in subDirs)
				{
					DeleteFiles(subDir + Path.DirectorySeparatorChar, PathNamePattern, DeleteEmptyDirs, Verbose, iCaseMatters, Recursive, ref ProcessedCount);
				}
			}

			if(DeleteEmptyDirs == true)
			{
				//Only a directory without subdirectories and files is deleted
				String [] subDirs = Directory.GetDirectories(iSourceDir);
				if(subDirs.Length == 0)
				{
					fileList = Directory.GetFiles(iSourceDir, NamePattern);
					if(fileList.Length == 0)
					{
						//This directory is empty and needs deletion
						if(Verbose) System.Console.WriteLine("Deleting directory: " + iSourceDir);
						// Because the delete is non-recursive, it throws if something appeared in
						// the directory meanwhile. This can also remove the -dir folder itself
						// when it ends up empty.
						Directory.Delete(iSourceDir, false);
					}
				}
			}
		}

		//-------------------------------------
		// Display help
		//-------------------------------------
		private static void DisplayHelp()
		{
			System.Console.WriteLine("This program deletes files whose path name matches a regular expression.");
			System.Console.WriteLine();
			System.Console.WriteLine("Command line parameters are:");
			System.Console.WriteLine();
			System.Console.WriteLine("-dir       <adirectory>  Directory of the files to delete. By default, this is the current directory.");
			System.Console.WriteLine();
			System.Console.WriteLine("-filepath  <apattern>  The file name pattern to find to delete. For example: .*/dir/(report)_[0-9]*.txt");
			System.Console.WriteLine();
			System.Console.WriteLine("-casesens      This flag indicates search is case sensitive.");
			System.Console.WriteLine();
			System.Console.WriteLine("-delemptydirs  This flag indicates empty folders that are being processed should be deleted as well.");
			System.Console.WriteLine();
			System.Console.WriteLine("-r         Recursively process sub directories.");
		}

		private static Regex getRegex(string str, RegexOptions options) 
		{
			// The cache key is the pattern string alone. A later call with the same pattern but
			// other options gets the Regex built with the first call's options.
			Regex r = (Regex) regexCache[str];

			if(r == null) 
			{
				r = new Regex(str, options);
				regexCache.Add(str, r);
			}
			return r;
		}

	}
}
