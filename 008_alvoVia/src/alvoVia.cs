/*
 * Counts the text lines in files that match a name pattern in a directory, optionally also in its
 * subdirectories, and prints the file total and the line total. Main parses the command-line
 * switches into local settings and then makes one call to CountLines. CountLines reads each
 * matching file line by line and adds into two counters passed by reference, and its recursive
 * calls share those same counters. A parsing error or a failure to list a directory ends the run
 * with exit code 1, while a file that cannot be read is reported and skipped without being
 * counted.
 */
using System;
using System.IO;

namespace alvoVia
{
    class alvoVia
    {
        const string VERSION = "1.0";
        
        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine("Bulk file Line Count tool version " + VERSION + ". Copyright 2008 - welriria.com");

            // The default has a trailing separator so CountLines can strip it as a prefix from
            // listed paths and join names back onto it.
            string SourceDir = "." + Path.DirectorySeparatorChar;
            string NamePattern = "*.*";
            // Set when an option has taken the next argument as its value, so the next loop pass
            // skips it; for "-fname *.cs -r", pass 0 sets the pattern, pass 1 skips "*.cs", and
            // pass 2 turns on recursion.
            bool NameParam = false;
            bool Recursive = false;
            bool CountEmpty = true;
            bool Verbose = false;
            Int32 i, argsLen;
            Int32 Count;
            Int32 Lines;
            

            argsLen = args.Length;
            // With no arguments the help text is shown and the program exits with 0 without
            // counting anything.
            if (argsLen == 0)
            {
                DisplayHelp();
                return 0;
            }


            try
            {
                for (i = 0; i < argsLen; i++)
                {
                    if (NameParam == true)
                    {
                        NameParam = false;
                        continue;
                    }

                    if (args[i].Equals("-r"))
                    {
                        Recursive = true;
                        continue;
                    }

                    if (args[i].Equals("-noemptyline"))
                    {
                        CountEmpty = false;
                        continue;
                    }

                    if (args[i].Equals("-verbose"))
                    {
                        Verbose = true;
                        continue;
                    }

                    if (args[i].Equals("-fname"))
                    {
                        // A -fname with no value after it is ignored and the default pattern
                        // stays.
                        if (i < argsLen - 1)
                        {
                            NamePattern = args[i + 1];
                            NameParam = true;
                            Console.WriteLine("File name pattern is " + NamePattern);
                            continue;
                        }
                        continue;
                    }

                    if (args[i].Equals("-srcdir"))
                    {
                        if (i < argsLen - 1)
                        {
                            try
                            {
                                SourceDir = args[i + 1];
                                // A separator is appended unless the value already ends in either
                                // kind of slash, so "src" becomes "src/" where the separator is
                                // '/'; CountLines relies on this when joining names.
                                if (!SourceDir.EndsWith("/") && !SourceDir.EndsWith("\\"))
                                {
                                    SourceDir = SourceDir + Path.DirectorySeparatorChar;
                                }

                                // Returning here stops parsing at once, so later options are never
                                // examined.
                                if (!Directory.Exists(SourceDir))
                                {
                                    Console.WriteLine("Source Directory " + SourceDir + " does not exist. Please provide a valid directory of source files.");
                                    return 1;
                                }
                            }
                            catch (Exception ex1)
                            {
                                Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. " + ex1.Message);
                                return 1;
                            }
                        }
                        NameParam = true;
                        continue;
                    }

                    // Help ends the run with 0 at this point; options before it were parsed, but
                    // nothing is counted.
                    if (args[i].Equals("-?") || args[i].Equals("-help"))
                    {
                        DisplayHelp();
                        return 0;
                    }

                    // Any other argument, including a bare value that does not follow -fname or
                    // -srcdir, goes to the outer catch, which prints the message and returns 1.
                    throw new Exception("Unknown paramater: " + args[i]);
                }

                Count = 0;
                Lines = 0;

                // Both counters start at zero and are filled in by this call and by every
                // recursive call it makes.
                CountLines(SourceDir, NamePattern, Recursive, CountEmpty, Verbose, ref Count, ref Lines);

                Console.WriteLine(Convert.ToString(Count) + " files contain " + Lines + " number of lines.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("Done.");


            return 0;
        }

        static private void CountLines(
            String iSourceDir, String iNamePattern, bool Recursive, 
            bool CountEmptyLines, bool Verbose,
            ref Int32 ProcessedCount, ref Int32 LineCount)
        {
            String[] FileNames, DirNames;

            FileNames = DirNames = null;
            Console.WriteLine("Processing Source Directory " + iSourceDir);

            // Listing failures are not caught here, so they propagate up through any recursion to
            // Main and fail the whole run.
            FileNames = Directory.GetFiles(iSourceDir, iNamePattern);
            foreach (string FileName in FileNames)
            {
                String tName = FileName;
                // Listed paths normally begin with the directory prefix, so stripping it and
                // adding it back below rebuilds the same path for opening and printing.
                if (tName.StartsWith(iSourceDir))
                {
                    tName = tName.Substring(iSourceDir.Length);
                }

                if (Verbose)
                    Console.WriteLine("Processing File " + iSourceDir + tName);

                try
                {
                    StreamReader r = new StreamReader(iSourceDir + tName);
                    try
                    {
                        Int32 Lines = 0;
                        string tline = null;
                        // ReadLine drops line terminators and returns null at end of file; a last
                        // line without a terminator still counts, and an empty file gives 0 lines
                        // but still counts as processed.
                        while ((tline = r.ReadLine()) != null)
                        {
                            // With -noemptyline, spaces, tabs, carriage returns and line feeds are
                            // removed and Trim drops any other whitespace, so "  \t " is skipped
                            // while "x" counts.
                            if (!CountEmptyLines)
                            {
                                tline = tline.Replace(" ", "");
                                tline = tline.Replace("\t", "");
                                tline = tline.Replace("\n", "");
                                tline = tline.Replace("\r", "");
                                if (tline.Trim().Length == 0)
                                    continue;
                            }
                            Lines++;
                        }

                        if (Verbose)
                            Console.WriteLine(iSourceDir + tName + " contains " + Lines + " lines.");

                        // Totals are added only after the whole file is read, so a failure partway
                        // through adds neither lines nor a file.
                        LineCount += Lines;
                        ProcessedCount++;
                    }
                    finally
                    {
                        // The reader is closed whether reading finishes or throws.
                        r.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Open or read failures are printed with their stack trace and skipped, and
                    // the loop moves on to the next file.
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    continue;
                }

            }
            
            if (Recursive)
            {
                DirNames = Directory.GetDirectories(iSourceDir);
                foreach (string DirName in DirNames)
                {
                    String tName = DirName;
                    if (tName.StartsWith(iSourceDir))
                    {
                        tName = tName.Substring(iSourceDir.Length);
                    }

                    // The trailing separator keeps the prefix rule valid at the next level, and
                    // the shared ref counters carry totals from every level back to Main.
                    CountLines(iSourceDir + tName + Path.DirectorySeparatorChar, iNamePattern, Recursive, CountEmptyLines, Verbose, ref ProcessedCount, ref LineCount);
                }
            }
        }

        /// <summary>
        /// Prints usage only; it is called when there are no arguments and for -? or -help.
        /// </summary>
        static private void DisplayHelp()
        {
            Console.WriteLine("This program counts number of lines in all text files in a given directory and directories under it.");
            Console.WriteLine();
            Console.WriteLine("Command line parameters are:");
            Console.WriteLine();
            Console.WriteLine("-srcdir     <adirectory> directory of the files. By default, this is the current directory.");
            Console.WriteLine();
            Console.WriteLine("-fname      <apattern> the file name pattern to count, for example *.txt, or *.java, *.cpp");
            Console.WriteLine();
            Console.WriteLine("-noemptyline  do not dorbenex that are empty or only contain space or tab characters.");
            Console.WriteLine();
            Console.WriteLine("-verbose      print file name and line count for each file.");
            Console.WriteLine();
            Console.WriteLine("-r            recursively process sub directories.");
        }
    }
}
