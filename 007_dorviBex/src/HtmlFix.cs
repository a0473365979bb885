/*
 * Rewrites web files so that the links in them and the names of files and folders on disk share
 * one letter case, lower or upper. Main reads the command-line switches, then makes two passes
 * over the source tree: ReplaceInFiles recases the quoted values matched by three patterns in
 * files whose names end in a chosen extension, and RenameFiles then changes file and folder names
 * to the same case. Both passes recurse only when -r is given and add to a counter passed by
 * reference. A static counter feeds the temporary names used while renaming, and a static table
 * holds each compiled pattern for reuse.
 */
namespace dorviBex
{
	using System;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Collections;
	
	//**************************************************/	
	class HtmlFix
	{
		/// <summary>
		/// Suffix for temporary names, shared by files and folders; it only grows during a run, so
		/// each search starts from the last value used.
		/// </summary>
		private static int count = 0;
		/// <summary>
		/// Maps pattern text to its compiled Regex; filled by getRegex so each pattern is built
		/// once for all files.
		/// </summary>
		private static Hashtable regexCache = new Hashtable();

		//**************************************************/	
		[STAThread]
		static int Main(string[] args)
		{
			string SourceDir="." + Path.DirectorySeparatorChar;
			string DestDir="." + Path.DirectorySeparatorChar;
			bool HasDestDir=false;
			bool Recursive=false;
			bool FlagToken=false;
			bool ToLower=true;
			string Extensions="html,htm,js";
			int ProcessedCount;  // Counts number of files processed

			// Switches that take a value set FlagToken so the next argument is skipped as that
			// value; unrecognised arguments are passed over without a message.
			for(int i=0,j=args.Length;i<j;i++)
			{
				if(FlagToken)
				{
					FlagToken=false;
					continue;
				}

				if(args[i].Equals("-r"))
					Recursive=true;
				else if(args[i].Equals("-tolower"))
					ToLower=true;
				else if(args[i].Equals("-toupper"))
					ToLower=false;
				else if(args[i].Equals("-extensions"))
				{
					// A trailing -extensions with no value after it is ignored and the default
					// list stays.
					if(i<j-1)
					{
						Extensions=args[i+1];
						FlagToken=true;
						Console.WriteLine("File name extensions to process: "+Extensions);
					}
				}
				else if(args[i].Equals("-srcdir"))
				{
					if(i<j-1)
					{
						// Check for valid directory - exception will get thrown if not valid
						try
						{
							SourceDir=args[i+1];
							// A trailing separator is needed because later code builds paths by
							// plain concatenation, e.g. "site" becomes "site/" and then
							// "site/index.html".
							if(!SourceDir.EndsWith("/") && !SourceDir.EndsWith("\\"))
							{
								SourceDir=SourceDir + Path.DirectorySeparatorChar;
							}

							if(!Directory.Exists(SourceDir))
							{
								Console.WriteLine("Source Directory "+SourceDir+" does not exist. Please provide a valid directory of source files.");
								return 1;
							}
						}
						catch(System.Exception e)
						{
							Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. "+e.Message);
							return 1;
						}

						FlagToken=true;
					}
				}
				else if(args[i].Equals("-?") || args[i].Equals("-help"))
				{
					DisplayHelp();
					return 0;
				}
			}

			if(Extensions==null || Extensions.Length==0)
			{
				Console.WriteLine("-extensions is empty string. Assuming \"html,htm,js\" extensions.");
				Extensions="html,htm,js";
			}
			else
				Console.WriteLine("File extensions to process: "+Extensions);


			// HasDestDir stays false, so the destination is the source directory and files are
			// rewritten and renamed in place.
			if(!HasDestDir)
				DestDir=SourceDir;

			ProcessedCount = 0;
			
			// Lowercased because file paths are lowercased before the suffix test, which makes the
			// match case-insensitive; the test is a plain suffix check with no dot, so "js" also
			// matches a name such as "notjs".
			String[] ExtensionArray = Extensions.Split(',');
			for(int i=0;i<ExtensionArray.Length;i++)
				ExtensionArray[i]=ExtensionArray[i].ToLower();

			try
			{
			    // Regular expression for <... src="..." ...>
			    String regexStr = "<[^>]+(?:src|href)[ ]*?=[ ]*?\"(.*?)\".*?>";
				String quoteChangedRegexStr = "<[^>]+(?:src|href)[ ]*?=[ ]*?'(.*?)'.*?>";
				String jsLocationRegexStr = "location[ ]*=[ ]*'(.*?)'";

				// Group 1 of each pattern is the quoted value that gets recased; the second covers
				// attributes quoted with apostrophes and the third catches JavaScript assignments
				// such as location='Page.htm'.
				String[] RegexStrArray = new String[3];
				RegexStrArray[0] = regexStr;
				RegexStrArray[1] = quoteChangedRegexStr;
				RegexStrArray[2] = jsLocationRegexStr;

				Console.WriteLine("Finding src uses to replace...");
				// Contents are rewritten before any name changes; the counter is reset between the
				// two passes so each report covers one pass.
				ReplaceInFiles(SourceDir, DestDir, Recursive, ToLower, ExtensionArray, 
					RegexStrArray, ref ProcessedCount);
				Console.WriteLine(Convert.ToString(ProcessedCount)+" number of files were edited.");

				ProcessedCount = 0;
			    RenameFiles(SourceDir, DestDir, Recursive, ToLower, ref ProcessedCount);
				Console.WriteLine(Convert.ToString(ProcessedCount)+" number of files were renamed.");
				// Exit code 0 means both passes finished; an exception escaping either pass, such
				// as a failed move, prints its message and gives 1.
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine("Error:"+e.Message);
				return 1;
			}
		}

		//**************************************************/	
		private static void RenameFiles(string iSourceDir, string iDestDir, 
			bool Recursive, bool ToLower, ref int ProcessedCount)
		{
			Console.WriteLine("Processing Source Directory "+iSourceDir);
			Console.WriteLine("Destination Directory is "+iDestDir);

			if(!Directory.Exists(iDestDir))
			{
				Console.WriteLine("Destination Directory "+iDestDir+" does not exist.");
				Directory.CreateDirectory(iDestDir);
				Console.WriteLine("Created Destination Directory "+iDestDir);
			}

			string[] Files = Directory.GetFiles(iSourceDir);
			foreach (string file in Files)
			{
				string FileName = file;
				// GetFiles returns paths that begin with the directory string as given, so
				// stripping it leaves the bare name that is recased.
				if(FileName.StartsWith(iSourceDir))
					FileName = FileName.Substring(iSourceDir.Length);

				// Names already in the target case are skipped, e.g. with ToLower "index.html" is
				// left alone while "Index.HTML" goes on to become "index.html".
				if(!(ToLower? FileName.ToLower() : FileName.ToUpper()).Equals(FileName))
				{
					FileInfo fi = new FileInfo(iSourceDir+FileName);
				    Console.WriteLine("Processing File "+iSourceDir+FileName);
					string ToFile = ToLower? FileName.ToLower() : FileName.ToUpper();
	
					// The move goes through a free temporary name, e.g. "Index.HTML" to
					// "index.html0" and then to "index.html", so each step is between two
					// different names even where the file system treats names differing only in
					// case as one.
					string tmp = GetTempFileName(iSourceDir+ToFile);
					fi.MoveTo(tmp);
					File.Move(tmp, iSourceDir+ToFile);
					ProcessedCount++;
				}
			}

			if(Recursive)
			{
				string[] SrcSubDirs = Directory.GetDirectories(iSourceDir);
				foreach (string SrcSubDir in SrcSubDirs)
				{
					string SubDir = SrcSubDir;
					if(SubDir.StartsWith(iSourceDir))
						SubDir = SubDir.Substring(iSourceDir.Length);
					string ToDir = ToLower? SubDir.ToLower() : SubDir.ToUpper();
					// Folders already in the target case are not moved but are still descended
					// into below.
					if(!ToDir.Equals(SubDir))
					{
                        Console.WriteLine("Renaming directory "+iSourceDir+SubDir+" to "
							+iSourceDir+ToDir);							
						
					    // Same two-step move as for files, through a folder name not yet in use.
					    string tmp = GetTempDirName(iDestDir+SubDir);
						Directory.Move(iSourceDir+SubDir, tmp);
						Directory.Move(tmp, iSourceDir+ToDir);
					}

					// Descends with the same recursion flag, so the whole tree below the source is
					// processed, under the folder's name after any rename.
					RenameFiles(iSourceDir+ToDir+Path.DirectorySeparatorChar, iDestDir+ToDir+Path.DirectorySeparatorChar, 
						Recursive, ToLower, ref ProcessedCount);
				}
			}
		}

		//**************************************************/	
		private static void ReplaceInFiles(string iSourceDir, string iDestDir, bool Recursive, bool ToLower, 
			string[] Extensions, string[] iRegexStrArray, ref int ProcessedCount)
		{
			Console.WriteLine("Processing Source Directory "+iSourceDir);
			Console.WriteLine("Destination Directory is "+iDestDir);

			if(!Directory.Exists(iDestDir))
			{
				Console.WriteLine("Destination Directory "+iDestDir+" does not exist.");
				Directory.CreateDirectory(iDestDir);
				Console.WriteLine("Created Destination Directory "+iDestDir);
			}

			string[] Files = Directory.GetFiles(iSourceDir);
			foreach (string file in Files)
			{
				string FileName = file;
				bool match=false;
				foreach(string ext in Extensions)
				{
					// Compares against the lowercased full path, so the folder part never matters,
					// only the ending.
					if(FileName.ToLower().EndsWith(ext))
					{
						match=true;
						break;
					}
				}
				if(match)
				{
					if(FileName.StartsWith(iSourceDir))
						FileName = FileName.Substring(iSourceDir.Length);

					FileInfo fi = new FileInfo(iSourceDir+FileName);
	                Console.WriteLine("Processing File "+iSourceDir+FileName);
					try
					{
						FileAttributes AttributeRestore = 0;
						// Read-only or system flags are cleared only when writing back to the same
						// file; every other attribute flag is kept.
						if(((fi.Attributes & FileAttributes.ReadOnly)!=0)||((fi.Attributes & FileAttributes.System)!=0))
						{
							if(iDestDir.Equals(iSourceDir))
							{
								AttributeRestore = fi.Attributes &(~FileAttributes.ReadOnly);
								AttributeRestore &= (~FileAttributes.System);
								System.IO.File.SetAttributes(iSourceDir+FileName, AttributeRestore);
							}
						}

						try
						{
							bool FileProcessed=false;
							// The encoding is chosen once per file and used for both reading and
							// writing, so text outside the matched values is written back as it
							// was read.
							Encoding FileEncoding = GetFileEncoding(iSourceDir+FileName);
							// Each pattern is a separate pass that rereads the file; with
							// destination equal to source, a pass reads what the previous one
							// wrote, so all three sets of changes build up in one file.
							foreach(string iRegexStr in iRegexStrArray)
							{
								string fileContent = null;
								// Read original content
								using(StreamReader sr = new StreamReader(iSourceDir+FileName, FileEncoding))
									fileContent = sr.ReadToEnd();

								// Compile regular expression
								RegexOptions options = ((RegexOptions.Compiled|RegexOptions.IgnoreCase)|RegexOptions.Multiline);
								// Options take effect only when a pattern is first built, since
								// the cache is keyed by pattern text alone.
								Regex r = getRegex(iRegexStr, options);

								int prevMatch=0;
								Match iMatch = r.Match(fileContent);
								// The output is opened only when the pattern matches at least
								// once, so a file with no match is not rewritten by this pass.
								if(iMatch.Success)
								{
									string outFile=iDestDir+FileName;
									using(StreamWriter sw = new StreamWriter(outFile, false, FileEncoding))
									{
										try
										{
											// Loop for each match on the file
											for(;iMatch.Success;iMatch=iMatch.NextMatch())
											{
												// Worked example: for <img src="A.GIF"> the value
												// starts at index 10, so the loop writes the 10
												// characters <img src=", then "a.gif", and sets
												// prevMatch to 15; the finally block writes the
												// remaining ">.
												int i = iMatch.Groups[1].Index;

												sw.Write(fileContent.Substring(prevMatch,i-prevMatch));

												// Calculate substring
												string matchStr = iMatch.Groups[1].Value;
												Console.WriteLine("Match found: "+matchStr);
												// Write and convert match for new uri
												if(ToLower)
													sw.Write(matchStr.ToLower());
												else
													sw.Write(matchStr.ToUpper());

												// Set start of next string segment
												prevMatch=i+iMatch.Groups[1].Length;
											}
										}
										finally
										{
											// Writing the tail in finally means the text after the
											// last handled match is still written if the loop
											// throws, so the output is not cut off there.
											sw.Write(fileContent.Substring(prevMatch));
											sw.Close();
										}
									}
									// A file counts once even when several patterns changed it.
									if(!FileProcessed)
									{
										ProcessedCount++;
										FileProcessed=true;
									}
								}
							}
						}
						finally
						{
							// fi still holds the attributes read before they were cleared, since
							// FileInfo keeps them until refreshed, so this puts the original set
							// back.
							if ((fi.Attributes & (FileAttributes.ReadOnly | FileAttributes.System)) != 0)
							{
								if (iDestDir.Equals(iSourceDir))
								{
									System.IO.File.SetAttributes(iSourceDir + FileName, fi.Attributes);
								}
							}
						}
					}
					catch(Exception e)
					{
						// Errors for one file are reported and the walk carries on with the next
						// file.
						Console.WriteLine(e.Message);
						Console.WriteLine(e.StackTrace);
					}
				}
			}
		    // Process sub directories
			if(Recursive)
			{
				string[] SrcSubDirs = Directory.GetDirectories(iSourceDir);
				foreach (string SrcSubDir in SrcSubDirs)
				{
					string SubDir = SrcSubDir;
					if(SubDir.StartsWith(iSourceDir))
						SubDir = SubDir.Substring(iSourceDir.Length);
					// Subfolders are visited under their current names, since nothing has been
					// renamed yet at this point.
					ReplaceInFiles(iSourceDir+SubDir+Path.DirectorySeparatorChar, iDestDir+SubDir+Path.DirectorySeparatorChar, 
						Recursive, ToLower, Extensions, iRegexStrArray, ref ProcessedCount);
				}
			}
		}

		//**************************************************/	
		// A file that is not valid UTF-8 is read and written as Latin-1, which keeps every byte of
		// a single-byte code page such as windows-1252 as it was.
		private static Encoding GetFileEncoding(string Name)
		{
			// The second argument makes invalid byte sequences throw instead of becoming
			// replacement characters; the first means a writer using this encoding emits no byte
			// order mark.
			UTF8Encoding utf8 = new UTF8Encoding(false, true);
			try
			{
				using(StreamReader sr = new StreamReader(Name, utf8))
				{
					char[] buffer = new char[4096];
					// The whole file is decoded and discarded only to provoke the exception;
					// reaching the end means every byte sequence was valid UTF-8.
					while(sr.Read(buffer, 0, buffer.Length) > 0)
					{
					}
				}
				return utf8;
			}
			catch(DecoderFallbackException)
			{
				return Encoding.Latin1;
			}
		}

		//**************************************************/	
		private static string GetTempFileName(string Name)
		{
			// Appends the shared counter and bumps it until no file has that name, e.g. with count
			// 0 and "a.gif0" taken, the result is "a.gif1".
			string fileName = Name+count;
			while(File.Exists(fileName))
			{
				count++;
				fileName = Name+count;
			}
			return fileName;				
		}

		//**************************************************/	
		private static string GetTempDirName(string Name)
		{
			// Same search as GetTempFileName, but checking folders, and advancing the same
			// counter.
			string DirName = Name+count;
			while(Directory.Exists(DirName))
			{
				count++;
				DirName = Name+count;
			}
			return DirName;				
		}
		
		//**************************************************/	
		private static void DisplayHelp()
		{
			Console.WriteLine("This program converts html file names, links, image references and image file names to all lowercase, or to all upper case so that they are consistent enough to work on Linux/Unix servers. Windows based tools occasionally generate html that is not consistent with case sensitivity which makes it impossible to host such html content on Unix Servers. This program intends to fix this problem by modifying src, href attributes in html and 'location=' assignments in JavaScript.");
			Console.WriteLine();
			Console.WriteLine("Command line parameters are:");
			Console.WriteLine();
			Console.WriteLine("-srcdir    <adirectory>     Directory of the files to process. By default, this is the current directory. Files will be modified. SAVE your original files elsewhere.");
			Console.WriteLine();
			Console.WriteLine("-extensions  <ext> Comma separated list of file extensions to process. Default is 'html,htm,js'.");
			Console.WriteLine();
			Console.WriteLine("-tolower    This flag means links, images and javascript include references will be converted lowercase so that they can be located on a case sensitive system. This is the default.");
			Console.WriteLine();
			Console.WriteLine("-toupper    This flag means links, images and javascript include references will be converted uppercase so that they can be located on a case sensitive system.");
			Console.WriteLine();
			Console.WriteLine("-r         Recursively process sub directories.");
		}

		//**************************************************/	
		private static Regex getRegex(string str, RegexOptions options) 
		{
			// Hashtable gives null for a missing key, so the pattern is compiled and stored; Add
			// cannot meet a duplicate key because it runs only after a miss.
			Regex r = (Regex)regexCache[str];
			if (r == null) 
			{
				r = new Regex(str, options);
				regexCache.Add(str, r);
			}
			return r;
		}
	}
}
