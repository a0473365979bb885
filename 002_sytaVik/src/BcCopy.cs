/*
 * Copies files whose full path matches a regular expression from a source folder into a
 * destination folder, and can also walk subfolders. Main reads the command-line flags into local
 * settings and checks that a pattern and a destination were given. It then hands everything to
 * CopyFiles, which lists each folder, tests every file path against a Regex obtained through
 * getRegex, and copies each match under the same relative name. One counter is passed by reference
 * through all recursive calls so Main can report the total. Exit code 0 means the copy finished or
 * help was shown; 1 means bad input or an exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;


 
namespace sytaVik
{
    class BcCopy
    {
        
        /// <summary>
        /// Shown only in the banner line printed at start-up.
        /// </summary>
        private const string VERSION = "1.0";
        /// <summary>
        /// Wildcard given to Directory.GetFiles so every file in a folder is listed; the real
        /// filtering is done afterwards by the regex.
        /// </summary>
        private const string NamePattern= "*";
        /// <summary>
        /// Maps a pattern string to its built Regex and lives for the whole process, so every
        /// folder in a recursive walk reuses one object.
        /// </summary>
        private static Hashtable regexCache = new Hashtable();
                   
        
        [STAThread]
        static int Main(string[] args)
        {
            System.Console.WriteLine("Bulk file copy tool version " +  VERSION + ". Copyright 2010 - welriria.com");
            string DestDir = null;
            
            string SourceDir = "." + Path.DirectorySeparatorChar; //Current directory is default
            
            string FilePathPattern = null;

            bool DiffOnly = false;
            // Set when an option consumes the following argument; the next loop pass clears it and
            // skips that value so it is not tested as a flag. For example, "-destdir out" sets
            // DestDir to "out" and the "out" pass is skipped.
            bool Paramused = false;
            bool CaseSensitive = false;
            bool Recursive = false;
            bool CopyEmptyDirs = false;
            bool Verbose = false;
          
            int i;
            
                        
            int argstotalcount = args.Length;

            // With no arguments at all, help is shown and the program exits with success instead
            // of reporting missing options.
            if (argstotalcount == 0)
            {
                DisplayHelp();
                return 0; //0 means no error to return code
            }
            
            
            try
            {
                // Flags are compared with ordinal, case-sensitive Equals, so "-R" is not
                // recognised. An unknown argument falls through every test and is ignored, and
                // when a value option is repeated the later value wins.
                for (i = 0; i < argstotalcount; i++)
                {
                    if (Paramused == true)
                    {
                        Paramused = false;
                        continue;
                    }
                    if (args[i].Equals("-casesens"))
                    {
                        CaseSensitive = true;
                        continue;
                    }
                    if (args[i].Equals("-diff"))
                    {
                        DiffOnly = true;
                        continue;
                    }
                    if (args[i].Equals("-r"))
                    {
                        Recursive = true;
                        continue;
                    }
                    if (args[i].Equals("-verbose"))
                    {
                        Verbose = true;
                        continue;
                    }
                    
                    
                    //Required parameters
                    if (args[i].Equals("-filepath"))
                    {
                        // If -filepath is the last argument there is no value to read, so the
                        // pattern stays unset and the check after the loop reports it.
                        if (i < argstotalcount - 1)
                        {
                            FilePathPattern = args[i + 1];                            
                            Paramused = true;
                            Console.WriteLine("File/Path name pattern to copy: " + FilePathPattern);
                        }
                        continue;
                    }
                    
                    //CopyEmptyDirs
                    if (args[i].Equals("-copyemptydirs"))
                    {
                        CopyEmptyDirs = true;
                        Console.WriteLine("Copy empty directories: true");                        
                        continue;
                    }

                    //SOURCE DIR
                    if (args[i].Equals("-srcdir"))
                    {
                        if (i < argstotalcount - 1)
                        {
                            try
                            {
                                SourceDir = args[i + 1]; //SourceDir cannot be empty
                                // A trailing separator is required because CopyFiles builds every
                                // path by plain string concatenation, e.g. "data" becomes "data/"
                                // so "data/" + "a.txt" is valid.
                                if (!SourceDir.EndsWith("/") && !SourceDir.EndsWith("\\"))
                                {
                                    SourceDir += Path.DirectorySeparatorChar;
                                }
                                //Validate that the source directory exists
                                if (Directory.Exists(SourceDir) == false)
                                {
                                    Console.WriteLine("Directory " + SourceDir + " does not exist. Please provide a valid directory of files to delete.");
                                    return 1; //returning some error
                                }
                                
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Invalid Directory. Please provide valid directory to copy files from. " + e.Message);
                                return 1; //returning some error
                            }
                            
                            Paramused = true;
                        }
                        continue;
                    } //SOURCE DIR
                    
                    //DEST DIR
                    if (args[i].Equals("-destdir"))
                    {
                        if (i < argstotalcount - 1)
                        {
                            try
                            {
                                // The destination is not checked here; CopyFiles creates it the
                                // first time a file in that folder matches.
                                DestDir = args[i + 1];
                                if (!DestDir.EndsWith("/") && !DestDir.EndsWith("\\"))
                                {
                                    DestDir += Path.DirectorySeparatorChar;
                                }

                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Invalid Directory. Please provide valid directory to copy files from. " + e.Message);
                                return 1; //returning some error
                            }

                            Paramused = true;
                        }
                        continue;
                    } //DEST DIR

                    // Help acts only when reached, so flags before it are parsed first and an
                    // invalid -srcdir earlier on the line returns 1 instead.
                    if (args[i].Equals("-?") || args[i].Equals("-help"))
                    {
                        DisplayHelp();
                        return 0;
                    }
                }

                // The pattern is mandatory; there is no default that matches everything.
                if (FilePathPattern == null || FilePathPattern.Length == 0)
                {
                    Console.WriteLine("-filepath is empty string. Specify regular expression pattern to copy matching files.");
                    return 1; //returning some error
                }
                
                // SourceDir defaults to "./" and -srcdir always sets a non-empty value. An empty
                // argument "" would become "/", so this branch is not reached through the shown
                // parsing.
                if (SourceDir == null || SourceDir.Length == 0)
                {
                    Console.WriteLine("-srcdir is empty string. Will use current directory to copy files from.");
                    return 1; //returning some error
                }

                // A destination is mandatory, unlike the source, which defaults to the current
                // directory.
                if (DestDir == null || DestDir.Length == 0)
                {
                    Console.WriteLine("You must specify destination directory -destdir parameter to copy files into.");
                    return 1; //returning some error
                }
                                
                // Passed by reference and incremented once per File.Copy at every recursion level,
                // so it holds the total for the whole tree.
                int CopiedFilesCount = 0;
                // Any exception raised while copying, such as an invalid regex pattern or a folder
                // that cannot be read, reaches the outer catch, so the count line is skipped and 1
                // is returned.
                CopyFiles(SourceDir, DestDir, FilePathPattern, CopyEmptyDirs, Verbose, CaseSensitive, Recursive, DiffOnly, ref CopiedFilesCount);
                Console.WriteLine(Convert.ToString(CopiedFilesCount) + " number of files were copied.");
                

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1; //returning some error
            }
            Console.WriteLine("Done.");
            return 0; //returns 0 means no error
        }
        
        /// <summary>
        /// Copies the matching files of one folder and, when Recursive is set, then calls itself
        /// for each subfolder with both paths extended by that subfolder's name. Both directory
        /// arguments must end with a separator because names are appended by concatenation.
        /// </summary>
        private static void CopyFiles(String iSourceDir, String iDestDir, String PathNamePattern, bool CopyEmptyDirs, bool Verbose, bool iCaseMatters, bool Recursive, bool DiffOnly, ref int ProcessedCount)
        {
            // Becomes true once this call has made sure the destination folder exists. That
            // happens on the first match, or at the end under -copyemptydirs.
            bool DestDirCreated = false;
            if (Verbose == true) { Console.WriteLine("Processing Directory " + iSourceDir); } 

            String[] FileNameArray = Directory.GetFiles(iSourceDir, NamePattern); //All files in the source directory
            foreach (String FileName in FileNameArray)
            {
                string f = FileName;
                // The options are the same on every pass, and the cache is keyed only on the
                // pattern string, so the Regex built on the first call is reused unchanged.
                RegexOptions options = RegexOptions.Compiled | RegexOptions.Multiline;
                
                if (!iCaseMatters)
                {
                    options |= RegexOptions.IgnoreCase;
                }
                Regex PathNameRegex = getRegex(PathNamePattern, options);

                // IsMatch searches anywhere in the path returned by GetFiles, which still contains
                // the source folder prefix. With source "src/", the file "src/sub/a.txt" matches
                // the pattern "sub" unless the pattern is anchored with ^ and $.
                if (PathNameRegex.IsMatch(f))
                {
                    if (Verbose== true) { Console.WriteLine("Copying file: " + f); }
                    //Skip Source dir name
                    if (f.StartsWith(iSourceDir))
                    {
                        // This leaves the path relative to the current source folder, e.g.
                        // "src/" + "a.txt" gives "a.txt". The same name is appended to both
                        // source and destination, so the folder layout is mirrored.
                        f = f.Substring(iSourceDir.Length);
                    }
                    
                    // The destination is created lazily on the first match, so folders with no
                    // matching files are not created unless -copyemptydirs is given.
                    // Directory.CreateDirectory also creates any missing parent folders.
                    if (DestDirCreated == false)
                    {
                        if (!Directory.Exists(iDestDir))
                        {
                            if (Verbose == true) { Console.WriteLine("Target directory " + iDestDir + " does not exist. Creating " + iDestDir); }
                            Directory.CreateDirectory(iDestDir);
                            DestDirCreated = true;                            
                        }
                        else
                        {
                            DestDirCreated = true;    
                        }
                    }
                    
                    //CopyOnlyDifferentFiles
                    if (DiffOnly)
                    {
                        // -diff only checks whether a file with the same name already exists at
                        // the destination; contents and timestamps are not compared.
                        if (!File.Exists(iDestDir + f))
                        {
                            File.Copy(iSourceDir + f, iDestDir + f, true);                           
                            ProcessedCount += 1;
                        }
                        else
                        {
                            if (Verbose == true) { Console.WriteLine("Skipping file copy because " + iDestDir + f + " exists."); }
                        }
                    }
                    else //CopyAllFiles
                    {
                        // The overwrite argument is true, so an existing destination file with the
                        // same name is replaced.
                        File.Copy(iSourceDir + f, iDestDir + f, true);                      
                        ProcessedCount += 1;
                    }
                }//PathName Regex Matched
                else
                {
                    if (Verbose == true){ Console.WriteLine("Skipping file: " + f); }
                }
            }

            string dir;

            //When everything is processed process subdirectories
            if (Recursive == true)
            {
                // Subfolders are handled only after every file in this folder, giving a
                // depth-first walk.
                String[] DirArray = Directory.GetDirectories(iSourceDir); //All subdirectories of the source directory
                foreach (String DirName in DirArray)
                {
                    dir = DirName;
                    //Skip Source Dir Name
                    if (dir.StartsWith(iSourceDir))
                    {
                        // DirName is the full subfolder path, e.g. "src/sub". It is trimmed to
                        // "sub" so the recursion gets "src/sub/" and the destination gets
                        // "<dest>sub/".
                        dir = dir.Substring(iSourceDir.Length);
                    }
                    
                    // Each recursive call has its own DestDirCreated, so a destination subfolder
                    // appears only if it gets a match or -copyemptydirs is set.
                    CopyFiles(iSourceDir + dir + Path.DirectorySeparatorChar, iDestDir + dir + Path.DirectorySeparatorChar, PathNamePattern, CopyEmptyDirs, Verbose, iCaseMatters, Recursive, DiffOnly, ref ProcessedCount);
                }//Sub directory for loop
            }//Recursive
            
            
            //Create empty directory if CopyEmptyDirs was requested but no files with target pattern was found in the source dir
            if (DestDirCreated == false)
            {
                // This runs after the subfolder pass. If a child call already created this folder
                // as a parent of its own destination, Exists is true and only the flag is set.
                if (CopyEmptyDirs == true)
                {
                    if (!Directory.Exists(iDestDir))
                    {
                        if (Verbose == true) { Console.WriteLine("Target directory " + iDestDir + " does not exist. Creating " + iDestDir); }
                        Directory.CreateDirectory(iDestDir);
                        DestDirCreated = true;
                    }
                    else
                    {
                        DestDirCreated = true;
                    }
                }
            }
        }//CopyFiles


        /// <summary>
        /// Prints usage text only; no settings are changed and Main exits right after calling it.
        /// </summary>
        private static void DisplayHelp()
        {
            System.Console.WriteLine("This program copies files whose path name matches a regular expression.");
            System.Console.WriteLine();
            System.Console.WriteLine("Command line parameters are:");
            System.Console.WriteLine();
            System.Console.WriteLine("-srcdir       <adirectory>  Directory of the files to copy. By default, this is the current directory.");
            System.Console.WriteLine();
            System.Console.WriteLine("-destdir      <adirectory>  Target directory to copy the files to.");
            System.Console.WriteLine();
            System.Console.WriteLine("-filepath     <apattern>  The file path pattern to find to copy. For example: .*/dir/(report)_[0-9]*.txt");
            System.Console.WriteLine();
            System.Console.WriteLine("-diff         This flag instructs to copy only the files that do not exist in the target directory.");
            System.Console.WriteLine();
            System.Console.WriteLine("-casesens     This flag indicates search is case sensitive.");
            System.Console.WriteLine();
            System.Console.WriteLine("-copyemptydirs  This flag indicates empty folders that are being processed should be copied as well.");
            System.Console.WriteLine();
            System.Console.WriteLine("-r         Recursively process sub directories.");
            System.Console.WriteLine();
            System.Console.WriteLine("-verbose   Print detailed progress messages.");
        }
        


        //------- Keep a cache of Regex objects so Regex does not need to create Regex from RegexOp -------

        private static Regex getRegex(String str, RegexOptions options)
        {
            // The Hashtable indexer returns null for a missing key, and that null is what triggers
            // building a new Regex.
            Regex result = (Regex)regexCache[str];
            if (result == null)
            {
                result = new Regex(str, options);
                // Reached only after a miss, so the key is absent and Add does not find a
                // duplicate.
                regexCache.Add(str, result);
            }

            return result;
        }
        
    }
}
