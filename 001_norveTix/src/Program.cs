/*
 * Rewrites files that match a name pattern so that each carriage-return/line-feed byte pair
 * becomes a lone line feed. The results go either over the source files or into a separate folder.
 * Main parses the flags into a source folder, a destination folder, a pattern and a recursion
 * switch, then passes them to ReplaceInFiles. ReplaceInFiles converts one folder and calls itself
 * for each subfolder, with both paths extended by the same subfolder name. A counter passed by
 * reference is shared across the whole recursion and printed at the end.
 */
using System;
using System.IO;

namespace norveTix
{
    class NorveTix
    {
        private const string VERSION = "1.1";

        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine("Convert line breaks from DOS to Unix format - tool version "
            + VERSION + ".\nCopyright 2008 - welriria.com");

            // Default source file folder (current)
            string SourceFolderPath = "." + Path.DirectorySeparatorChar;
            // Default output file folder (current)
            string DestFolderPath = "." + Path.DirectorySeparatorChar;
            // Stays null unless "-fname" is followed by a value, and the check after the loop
            // makes it mandatory.
            string fNamePattern = null;
            // Set when a flag has used up the following argument, so the next pass skips that
            // value instead of testing it as a flag.
            bool skipNext = false;
            bool recursive = false;
            // Records whether "-destdir" was given; if it was not, the destination becomes the
            // source folder after parsing, so files are rewritten in place.
            bool ddefined = false;

            int argCount = args.Length;
            // With no arguments at all, the usage text is printed and the exit code is 0.
            if (argCount == 0)
            {
                DisplayHelp();
                return 0;
            }

            try
            {
                // Flags are matched exactly and case-sensitively, and an argument that matches no
                // flag is passed over without an error.
                for (int i = 0; i < argCount; i++)
                {
                    if (skipNext)
                    {
                        skipNext = false;
                        continue;
                    }

                    if (args[i].Equals("-r"))
                    {
                        recursive = true;
                        continue;
                    }

                    if (args[i].Equals("-fname"))
                    {
                        // When "-fname" is the last argument this test fails, no later check
                        // matches, and the flag is ignored. For example, "-r -fname" then stops at
                        // the missing-pattern message after the loop.
                        if (i < argCount - 1)
                        {
                            fNamePattern = args[i + 1];
                            skipNext = true;
                            Console.WriteLine("File name pattern is " + fNamePattern);
                            continue;
                        }
                    }

                    if (args[i].Equals("-srcdir"))
                    {
                        if (i < argCount - 1)
                        {
                            try
                            {
                                SourceFolderPath = args[i + 1];
                                // A trailing separator is added because the paths that follow are
                                // built by string concatenation. For example, "src" becomes
                                // "src/" on Linux.
                                if (!SourceFolderPath.EndsWith("/") && !SourceFolderPath.EndsWith("\\"))
                                {
                                    SourceFolderPath = SourceFolderPath + Path.DirectorySeparatorChar;
                                }

                                // The source folder must already exist, and it is checked after
                                // the separator is added.
                                if (!Directory.Exists(SourceFolderPath))
                                {
                                    Console.WriteLine("Source Directory " + SourceFolderPath
                                    + " does not exist. Please provide a valid directory of source files.");
                                    return 1;
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Invalid Source Directory. Please provide valid directory of source files. " + e.Message);
                                return 1;
                            }

                            skipNext = true;
                            continue;
                        }
                    }

                    if (args[i].Equals("-destdir"))
                    {
                        if (i < argCount - 1)
                        {
                            try
                            {
                                DestFolderPath = args[i + 1];
                                // Same trailing-separator rule as for the source folder, so the
                                // two paths can be compared and concatenated the same way.
                                if (!DestFolderPath.EndsWith("/") && !DestFolderPath.EndsWith("\\"))
                                {
                                    DestFolderPath = DestFolderPath + Path.DirectorySeparatorChar;
                                }
                                ddefined = true;

                                // Unlike the source folder, a missing destination folder is
                                // created here rather than rejected.
                                if (!Directory.Exists(DestFolderPath))
                                {
                                    Console.WriteLine("Destination Directory " + DestFolderPath + " does not exist.");
                                    try
                                    {
                                        Directory.CreateDirectory(DestFolderPath);
                                        Console.WriteLine("Created Destination Directory " + DestFolderPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Unable to create Destination Directory " + DestFolderPath
                                        + " Error was: " + ex.Message);
                                        return 1;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Invalid Destination Directory. Please provide valid directory for destination files. Error was: " + e.Message);
                                return 1;
                            }

                            skipNext = true;
                            continue;
                        }
                    }

                    // Help stops processing wherever it appears, but a bad "-srcdir" or "-destdir"
                    // placed earlier has already returned 1.
                    if (args[i].Equals("-?") || args[i].Equals("-help"))
                    {
                        DisplayHelp();
                        return 0;
                    }
                }

                if (fNamePattern == null)
                {
                    Console.WriteLine("-fname (files to process) must be specified.");
                    return 1;
                }

                if (!ddefined)
                {
                    DestFolderPath = SourceFolderPath;
                }


                int processCount = 0;
                // processCount is passed by reference so that every recursive level adds to the
                // same total.
                ReplaceInFiles(SourceFolderPath, DestFolderPath, fNamePattern, recursive, ref processCount);
                Console.WriteLine(Convert.ToString(processCount) + " number of files were modified.");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine("Done.");
            return 0;
        }

        /// <summary>
        /// Copies the stream into memory in 32 KB chunks until Read returns 0, then returns all the
        /// bytes as one array, so the whole file must fit in memory.
        /// </summary>
        static byte[] ReadFully(Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Both folder paths must end in a separator, because every file and subfolder path here is
        /// built by plain string concatenation.
        /// </summary>
        private static void ReplaceInFiles(string iSourceDir, string iDestDir, string iNamePattern, bool Recursive, ref int ProcessedCount)
        {
            Console.WriteLine("Processing Source Directory " + iSourceDir);
            Console.WriteLine("Destination Directory is " + iDestDir);

            // Main has already created the top destination folder, so this mainly applies to the
            // mirrored subfolders during recursion.
            if (!Directory.Exists(iDestDir))
            {
                Console.WriteLine("Destination Directory " + iDestDir + " does not exist.");
                Directory.CreateDirectory(iDestDir);
                Console.WriteLine("Created Destination Directory " + iDestDir);
            }

            // Process files in the directory
            string[] vSourceFiles = Directory.GetFiles(iSourceDir, iNamePattern);

            foreach (string _srcPath in vSourceFiles)
            {
                string vFileName = _srcPath;
                // GetFiles returns paths that include the search folder, so the prefix is removed
                // to get the bare name. For example, "./src/a.txt" with iSourceDir "./src/"
                // becomes "a.txt", which is reused for the destination path.
                if (vFileName.StartsWith(iSourceDir))
                {
                    vFileName = vFileName.Substring(iSourceDir.Length);
                }

                // This object is created before any attribute is changed, so it still holds the
                // original attributes for the restore in the finally block.
                FileInfo vSourceFileInfo = new FileInfo(iSourceDir + vFileName);
                Console.WriteLine("Processing File " + iSourceDir + vFileName);

                // An error in one file is printed and the loop moves on to the next file, and that
                // file is not counted.
                try
                {
                    // read the source file 
                    byte[] fileData = null;
                    // The file is fully read and closed before the output is opened. When
                    // destination equals source, FileMode.Create then truncates this same file, so
                    // its content must already be in memory.
                    using (FileStream fileStream = new FileStream(iSourceDir + vFileName, FileMode.Open))
                    {
                        fileData = ReadFully(fileStream);
                        fileStream.Close();
                    }

                    FileAttributes saved_attribs = 0;
                    // Attributes are only changed when writing back into the source folder, since
                    // only then is the source file itself opened for writing.
                    if ((vSourceFileInfo.Attributes & FileAttributes.ReadOnly) != 0
                    || (vSourceFileInfo.Attributes & FileAttributes.Hidden) != 0)
                    {
                        // if we have to write to it, have to drop some special attributes temporarily
                        if (iDestDir.Equals(iSourceDir))
                        {
                            // Starts from the current attributes and clears only the read-only and
                            // hidden bits, so flags such as archive are kept.
                            saved_attribs = vSourceFileInfo.Attributes;
                            saved_attribs &= ~FileAttributes.ReadOnly;
                            saved_attribs &= ~FileAttributes.Hidden;
                            File.SetAttributes(iSourceDir + vFileName, saved_attribs);
                        }
                    }

                    FileStream vDestFile = null;
                    try
                    {
                        if (fileData != null)
                        {
                            string vdestPath = iDestDir + vFileName;
                            vDestFile = new FileStream(vdestPath, FileMode.Create);
                            for (int j = 0; j < fileData.Length; j++)
                            {
                                // A 0x0D byte is dropped only when the next byte is 0x0A, and that
                                // 0x0A is written on the next pass. For example, 41 0D 0A 42
                                // becomes 41 0A 42. A lone 0D, or a 0D as the last byte, is
                                // written unchanged because of the length check.
                                if (!((j < fileData.Length - 1) && fileData[j]==0x0D && fileData[j + 1]==0x0A))
                                {
                                    vDestFile.WriteByte(fileData[j]);
                                }
                            }
                            // Every file that is written is counted, even one that contained no CR
                            // LF pairs.
                            ProcessedCount = ProcessedCount + 1;
                        }
                    }
                    finally
                    {
                        // Restores the attributes captured in vSourceFileInfo before they were
                        // changed. This runs in finally so a failed write still leaves the source
                        // read-only or hidden. The test repeats the one that cleared them, since
                        // saved_attribs is 0 for a file that was only read-only.
                        if ((vSourceFileInfo.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0 && iDestDir.Equals(iSourceDir))
                        {
                            File.SetAttributes(iSourceDir + vFileName, vSourceFileInfo.Attributes);
                        }

                        // Closing the stream flushes the converted bytes, and this runs after the
                        // source attributes are restored.
                        if (vDestFile != null)
                        {
                            vDestFile.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // The stack trace is printed along with the message, then processing continues
                    // with the remaining files and subfolders.
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }

            // Process Sub Directories
            if (Recursive)
            {
                // Subfolders are handled only with "-r", after all files of the current folder,
                // going depth-first.
                string[] vSourceDirs = Directory.GetDirectories(iSourceDir);

                foreach (string dirpath in vSourceDirs)
                {
                    string dirName = dirpath;
                    // The same prefix stripping as for files leaves just the subfolder name, so it
                    // can be appended to both the source and destination paths.
                    if (dirName.StartsWith(iSourceDir))
                    {
                        dirName = dirName.Substring(iSourceDir.Length);
                    }

                    // The trailing separator keeps the "dir + name" concatenations valid at the
                    // next level. The destination tree mirrors the source tree, and missing
                    // subfolders are created on entry.
                    ReplaceInFiles(iSourceDir + dirName + Path.DirectorySeparatorChar, iDestDir + dirName + Path.DirectorySeparatorChar, iNamePattern,
                    Recursive, ref ProcessedCount);
                }
            }
        }

        /// <summary>
        /// Prints the usage text. It lists the four parameters, and the "-?" and "-help" flags that
        /// show it are not listed.
        /// </summary>
        private static void DisplayHelp()
        {
            Console.WriteLine("This program converts carriage return, line feed pairs (\\r\\n) to line feeds (\\n) and places the output files in a separate directory if such directory is specified. The file size must be small enough to fit in available memory.");
            Console.WriteLine();
            Console.WriteLine("Command line parameters are:");
            Console.WriteLine();
            Console.WriteLine("-srcdir    adirectory     directory of the original files. By default, this is the current directory.");
            Console.WriteLine();
            Console.WriteLine("-destdir   adirectory     destination directory to save modified files. By default, this is the current directory. The source files will be over written.");
            Console.WriteLine();
            Console.WriteLine("-fname     apattern\tthe file name pattern to search, for example *.*");
            Console.WriteLine();
            Console.WriteLine("-r         recursively process sub directories.");
        }
    }
}
