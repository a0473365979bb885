using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace talviLin
{
	class Wget4Xsd
	{
		// The full paths of the schema files parsed in this run.
		private static HashSet<string> parsedFiles = new HashSet<string>();

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("-url xmlSchemaUrl and -dir dirName paramaters are required.");
				Console.WriteLine("Xml schema file will be downloaded from the given url location to the given directory location along with the include, import and redefines that it contains.");
				return 1;
			}
			else
			{
				try
				{
					string url = null;
					string dir = null;
					for (int i = 0; i < args.Length; i++)
					{
						if (args[i] == "-url")
						{
							if (i < args.Length - 1)
							{
								url = args[++i];
							}
							else
							{
								throw new Exception("-url requires an http url of the xml schema file to download.");
							}
						}
						else if (args[i] == "-dir")
						{
							if (i < args.Length - 1)
							{
								dir = args[++i];
								if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
									!dir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
								{
									dir += Path.DirectorySeparatorChar;
								}
							}
							else
							{
								throw new Exception("-dir requires a directory name to download xml schema files into.");
							}
						}
						else
						{
							throw new Exception("Unknown parameter: " + args[i]);
						}
					}

					if (url == null || dir == null)
					{
						Console.WriteLine("-url xmlSchemaUrl and -dir dirName paramaters are required.");
						return 1;
					}
					downloadSchema(url, dir, dir);
					Console.WriteLine("Download Complete.");
				}
				catch (Exception ex)
				{
					Console.WriteLine("Error: " + ex.Message);
					Console.WriteLine(ex.StackTrace);
					return 1;
				}
			}
			return 0;
		}

		private static void downloadSchema(string url, string dir, string originalDir)
		{
			// A leading double backslash (a network share) is kept.
			dir = dir.Substring(0, 1) + dir.Substring(1).Replace(@"\\", @"\");
			Console.WriteLine("Downloading " + url + " to " + dir);
			string fileName = dir + GetFileNameFromUrl(url);
			// Blocks relative locations climbing with ../ out of the folder given on the command
			// line.
			if (!IsInsideDirectory(fileName, originalDir))
			{
				Console.WriteLine("File " + fileName + " lies outside " + originalDir + ". Skipping download.");
				return;
			}
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			// An existing file is still parsed, so its children are visited even when it is not
			// downloaded again.
			if (File.Exists(fileName))
			{
				Console.WriteLine("File "+fileName+" already exists. Skipping download.");
			}
			else
			{
				using (WebClient webClient = new WebClient())
				{
					webClient.DownloadFile(url, fileName);
				}
			}
			// A file is parsed once in a run, so a cycle of schemas ends at its second visit.
			if (!parsedFiles.Add(Path.GetFullPath(fileName)))
			{
				return;
			}
			SchemaFinder schemaFinder = new SchemaFinder(fileName);
			IList<string> childSchemas = schemaFinder.GetChildSchemas();
			string parentSchemaUrl = GetUrlWithoutFileName(url);
			// Each child is downloaded and parsed before the next sibling.
			foreach (string childSchemaUrl in childSchemas)
			{
				string resolvedUrl = ResolveSchemaUrl(childSchemaUrl, parentSchemaUrl);
				// The folder comes from the location as written in the schema, so a child at
				// "sub/b.xsd" lands in a "sub" subfolder of the parent's folder.
				string dirNameToSaveUrl = GetDirNameToSaveUrl(childSchemaUrl, parentSchemaUrl, dir);
				downloadSchema(resolvedUrl, dirNameToSaveUrl, originalDir);
			}
		}

		/// <summary>
		/// Takes a list of possibly relative urls and builds a list of full urls (based off of the parentUrl). 
		/// Also removes duplicates.
		/// </summary>
		/// <param name="schemaUrls"></param>
		/// <param name="parentUrl"></param>
		/// <returns></returns>
		private static IList<string> ResolveSchemaUrls(IList<string> schemaUrls, string parentUrl)
		{
			Dictionary<string, string> uniqueList = new Dictionary<string, string>();
			foreach (string schemaUrl in schemaUrls)
			{
				string resolvedSchemaUrl = ResolveSchemaUrl(schemaUrl, parentUrl);
				uniqueList[resolvedSchemaUrl] = resolvedSchemaUrl;
			}
			List<string> processedList = new List<string>();
			processedList.AddRange(uniqueList.Keys);
			return processedList;
		}

		private static string ResolveSchemaUrl(string schemaUrl, string parentUrl)
		{
			if (schemaUrl.StartsWith(parentUrl))
			{
				return schemaUrl;
			}
			else if (schemaUrl.StartsWith("http://") || schemaUrl.StartsWith("https://"))
			{
				return schemaUrl;
			}
			else
			{
				return ConsolidateUrl(parentUrl + schemaUrl);
			}
		}

		private static string ConsolidateUrl(string url)
		{
			int dotDotForwardSlashIndex = url.IndexOf("../");
			if (dotDotForwardSlashIndex == -1 || url.StartsWith("../"))
			{
				return url;
			}
			else
			{
				int forwardSlashBeforeIndex = url.Substring(0, dotDotForwardSlashIndex - 1).LastIndexOf('/');
				if (forwardSlashBeforeIndex > -1)
				{
					url = url.Remove(forwardSlashBeforeIndex + 1, (dotDotForwardSlashIndex + "../".Length) - (forwardSlashBeforeIndex + 1));
				}
				else
				{
					// No folder name stands before this ../, so the url is left as it is.
					return url;
				}
				return ConsolidateUrl(url);
			}
		}

		private static string GetFileNameFromUrl(string url)
		{
			int fileNameIndex = url.LastIndexOf('/');
			if (fileNameIndex == -1)
			{
				fileNameIndex = 0;
			}
			if (url.Length > fileNameIndex)
			{
				string fileName = url.Substring(fileNameIndex + 1);
				// A query string is cut off, so "x.xsd?v=1" is saved as "x.xsd".
				fileNameIndex = fileName.IndexOf('?');
				if (fileNameIndex > -1)
				{
					fileName = fileName.Substring(0,fileNameIndex);
				}
				return fileName;
			}
			else
			{
				return "";
			}
		}

		private static string GetDirNameToSaveUrl(string url, string parentUrl, string parentDir)
		{
			int fileNameIndex = url.LastIndexOf('/');
			// Keeps the trailing slash so the remainder is a folder path; a url ending in / is
			// left whole, and one with no / has an empty folder path.
			if (fileNameIndex < url.Length-1)
			{
				url = url.Substring(0,fileNameIndex+1);
			}
			if (url.StartsWith(parentUrl))
			{
				url = url.Substring(parentUrl.Length);
			}
			else if (url.StartsWith("http://"))
			{
				url = url.Substring("http://".Length);
			}
			else if (url.StartsWith("https://"))
			{
				url = url.Substring("https://".Length);
			}
			string extraSeparator = "";
			if (!parentDir.EndsWith("/") && !url.StartsWith("/"))
			{
				extraSeparator = "/";
			}
			string dir = parentDir + extraSeparator + url;
			dir = dir.Replace("/", Path.DirectorySeparatorChar.ToString());
			// Collapses the doubled separator that joining parentDir and url can produce.
			dir = dir.Replace(Path.DirectorySeparatorChar.ToString() + Path.DirectorySeparatorChar.ToString(), Path.DirectorySeparatorChar.ToString());
			return dir;
		}

		private static bool IsInsideDirectory(string path, string baseDir)
		{
			string separator = Path.DirectorySeparatorChar.ToString();
			string fullBase = Path.GetFullPath(baseDir);
			if (!fullBase.EndsWith(separator))
			{
				fullBase += separator;
			}
			string fullPath = Path.GetFullPath(path);
			// The second test accepts a path equal to the base itself once its trailing separator
			// is restored.
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(fullPath + separator, fullBase, StringComparison.OrdinalIgnoreCase);
		}

		private static string GetUrlWithoutFileName(string url)
		{
			int fileNameIndex = url.LastIndexOf('/');
			if (fileNameIndex == -1)
			{
				fileNameIndex = 0;
			}
			// Keeps the trailing slash so a relative location can be appended directly; with no
			// slash this returns the first character only.
			return url.Substring(0, fileNameIndex + 1);
		}
	}
}
