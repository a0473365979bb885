/*
 * Splits one text file into numbered pieces that each hold a fixed number of lines. Main reads
 * -fname and -numlines (default 10000) from the arguments, then calls SplitFile, which counts the
 * pieces it creates through a ref parameter that Main prints. SplitFile first calls
 * GetFileEncoding, which reads the whole input once as strict UTF-8, and it then reads and writes
 * every piece with the encoding that check returns. Exceptions from the argument loop or the split
 * are printed as their message and give exit code 1.
 */
using System;
using System.IO;
using System.Text;

namespace drataZo
{
	class DrataZo
	{
		private const string VERSION = "1.0";

		[STAThread]
		static int Main(string[] args)
		{
			System.Console.WriteLine("Split large text files into multiple small files. - tool version "+VERSION+".\nCopyright 2008 - toolvendor.example");	
			
			string iNamePattern = null;
			int NumLines = 10000;

			bool Skipflag = false;
			int ArgCount = args.Length;
			if( ArgCount == 0 )
			{
				// No args given, display help.
				DisplayHelp();
				return 0;
			}
			try
			{				
				for(int i = 0 ; i < ArgCount ; i ++ )
				{
					// Skipflag passes over the value after -fname or -numlines, so "-fname
					// -numlines" takes "-numlines" as the file name.
					if( Skipflag ){
						Skipflag = false;
					}					
					else
					{	

						if( args[i].Equals("-fname"))
						{
							// A trailing -fname with no value is ignored and leaves the name null
							// for the check below; unknown arguments are ignored too.
							if ( i < ArgCount-1 ) {
								iNamePattern = args[i+1];
								Skipflag = true;

								System.Console.WriteLine("File name is " + iNamePattern);
							}

						}
						else

						if( args[i].Equals("-numlines"))
						{
							if( i < ArgCount-1 )
							{
								try 
								{
									// A value of 0 or below never equals the line counter in
									// SplitFile, so every line goes to a single piece.
									NumLines = System.Convert.ToInt32( args[i+1] , 10 );
									Skipflag = true;

									System.Console.WriteLine("Number of lines in each file is "+NumLines);
								}
								catch(Exception)
								{
									System.Console.WriteLine( "'" + args[i+1] + "' is not a valid number. -numlines expects a valid integer number.");
									return 1;
								}							
							}
						}
						else
						{
							if ( args[i].Equals("-?") || args[i].Equals("-help")  )
							{								
								DisplayHelp();								
								return 0;
							}
						}
					}//skip flag
				}//end of for 

				if ( iNamePattern == null ) {
					System.Console.WriteLine("-fname (files to process) must be specified.");
					return 1;
				}

				// This stays 0 for an empty input, because a piece is only opened when a line is
				// read.
				int ProcessedCount = 0;
				SplitFile(iNamePattern,NumLines, ref ProcessedCount);

				System.Console.WriteLine( System.Convert.ToString(ProcessedCount) + " number of files were created.");

			}
			catch(Exception e)
			{

				System.Console.WriteLine( e.Message );
				return 1;
			}

			System.Console.WriteLine("Done.");
			return 0;
		}

		private static void SplitFile(string iNamePattern, int NumLines , ref int ProcessedCount)
		{
			System.Console.WriteLine("Processing File "+iNamePattern);

			Encoding encoding = GetFileEncoding(iNamePattern);
			StreamReader sr = new StreamReader(iNamePattern, encoding);
			try
			{
				StreamWriter sw = null;
				try
				{
					string Line;
					// v counts the lines in the current piece; wrapping at NumLines and opening on
					// 0 means 25 lines at 10 give pieces of 10, 10 and 5.
					int v = 0;
					while( (Line=sr.ReadLine()) != null )
					{
						if(v == NumLines) {
							v = 0;
						}

						if (v == 0)
						{
							if(sw != null) 
							{
								sw.Close();
								sw = null;
							}
							ProcessedCount ++;

							string newname = iNamePattern;
							int dot_index = iNamePattern.LastIndexOf('.');
							// A dot that starts the file name (".log") or lies in a folder name
							// ("../web") is treated as no extension, so "_N" is appended at the end;
							// otherwise "webserver.log" with count 2 becomes "webserver_2.log".
							if(dot_index > iNamePattern.LastIndexOfAny(new char[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}) + 1)
							{
								newname = iNamePattern.Insert(dot_index, "_"+ProcessedCount);
							}
							else
							{
								newname = iNamePattern + "_"+ProcessedCount;
							}

							System.Console.WriteLine("Starting "+ newname);
							// Passing false overwrites any existing file with that name.
							sw = new StreamWriter(newname, false, encoding);

						}

						// ReadLine strips the line ending and WriteLine adds the platform newline,
						// so line endings are normalized and the last line always ends with one.
						sw.WriteLine(Line);
						v ++;

					}
				}
				finally
				{
					// The nested finally blocks close the writer and then the reader, even when an
					// exception is thrown.
					if(sw != null) sw.Close();
				}
			}
			finally
			{
				sr.Close();
			}
		}

		// A file that is not valid UTF-8 is read and written as Latin-1, which keeps every byte of
		// a single-byte code page such as windows-1252 as it was.
		private static Encoding GetFileEncoding(string FileName)
		{
			// The second argument set to true makes invalid bytes throw DecoderFallbackException
			// instead of being replaced; false writes no byte order mark.
			UTF8Encoding utf8 = new UTF8Encoding(false, true);
			try
			{
				using (StreamReader sr = new StreamReader(FileName, utf8))
				{
					char[] buffer = new char[4096];
					// The loop only drains the file so that every byte passes through the decoder;
					// the characters it reads are discarded.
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
		/// This runs when there are no arguments or when -? or -help is given, and both cases exit
		/// with 0.
		/// </summary>
		private static void DisplayHelp()
		{
			System.Console.WriteLine("This program splits a large file into multiple small files each containing specified number of lines.");
			System.Console.WriteLine();
			System.Console.WriteLine("Command line parameters are:" );
			System.Console.WriteLine();

			System.Console.WriteLine("-fname     filename\tthe file name to split. For example: webserver.log (You will get files like webserver_1.log, webserver_2.log, ... )");
			System.Console.WriteLine();
			System.Console.WriteLine("-numlines   anumber     Number of lines in each split file. Default is 10000 lines per file.");
			System.Console.WriteLine();
		}
	}
}
