using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace HelpViewerRedirector.Tests
{
	// runs HelpViewerRedirector.exe, or a stand-in, the way a user does and reads back what it printed
	static class Redirector
	{
		public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpViewerRedirector.exe");
		public static readonly string Stubs = Path.Combine(FindRepository(AppDomain.CurrentDomain.BaseDirectory), "stubs");

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			return folder;
		}

		// runs the program (mono with the exe) in workFolder and returns what it printed
		public static string Run(string arguments, string workFolder, string registry = null, string proxy = null, string exe = null)
		{
			Process process = Start("mono", String.Format("\"{0}\" {1}", exe ?? Exe, arguments), workFolder, registry, proxy);
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(60000), "the program did not end");
			return output;
		}

		// starts file in workFolder with its own registry and proxy, a key given on its standard input
		public static Process Start(string file, string arguments, string workFolder, string registry = null, string proxy = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = workFolder
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry ?? NewFolder();
			psi.EnvironmentVariables["http_proxy"] = proxy ?? "";
			Process process = Process.Start(psi);
			try
			{
				process.StandardInput.WriteLine();
				process.StandardInput.Close();
			}
			catch (IOException)
			{
				// it has ended without reading its input
			}
			return process;
		}

		// the value name of key (its folder, as Mono writes it) in Mono's registry at registry
		public static string Value(string registry, string key, string name)
		{
			return XDocument.Load(Path.Combine(registry, "ClassesRoot", key, "values.xml")).Root
				.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
		}

		static string FindRepository(string folder)
		{
			return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepository(Path.GetDirectoryName(folder.TrimEnd('/')));
		}
	}
}
