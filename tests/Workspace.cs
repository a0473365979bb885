using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tools.Tests
{
	/// <summary>
	/// A temporary folder of files written by a test, in which a built tool is run the way a
	/// user runs it: "dotnet NAME.dll options".
	/// </summary>
	public sealed class Workspace : IDisposable
	{
		public readonly string Dir = Directory.CreateTempSubdirectory("tools-test-").FullName;

		/// <summary>Environment variables set for the tool, beside the test's own.</summary>
		public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

		public string PathOf(string relative)
		{
			return Path.Combine(Dir, relative);
		}

		public string Write(string relative, string text)
		{
			string path = PathOf(relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		public string Read(string relative)
		{
			return File.ReadAllText(PathOf(relative));
		}

		public bool Exists(string relative)
		{
			return File.Exists(PathOf(relative));
		}

		/// <summary>Runs the tool of a numbered folder such as "001_norveTix" in Dir.</summary>
		public (int Code, string Output) Run(string folder, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet");
			start.ArgumentList.Add(ToolPath(folder));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			start.WorkingDirectory = Dir;
			foreach (KeyValuePair<string, string> variable in Environment)
				start.Environment[variable.Key] = variable.Value;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output + error.Result);
			}
		}

		// The tools' bin folders lie beside this test project's, built with the same
		// configuration (tests/bin/CONFIG/net10.0/).
		static string ToolPath(string folder)
		{
			DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
			string config = output.Parent.Name;
			DirectoryInfo root = output;
			while (!File.Exists(Path.Combine(root.FullName, "Tools.slnx")))
				root = root.Parent;
			string name = folder.Substring(folder.IndexOf('_') + 1);
			return Path.Combine(root.FullName, folder, "bin", config, output.Name, name + ".dll");
		}

		public void Dispose()
		{
			Directory.Delete(Dir, true);
		}
	}
}
