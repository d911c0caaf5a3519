/*
 * Checks the ms-xhelp redirect: with a catalog folder created under the work folder, the program
 * must hand HlpViewer.exe the catalog name and the query, whose arguments are read back from
 * hlpviewer-args.txt. Missing folders must be reported instead.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace HelpViewerRedirector.Tests
{
	// needs the stand-in HlpViewer.exe in place: stubs/install-helpviewer2.sh
	public class RedirectTests
	{
		const string Catalogs = @"C:\ProgramData\Microsoft\HelpLibrary2\Catalogs";

		[Fact]
		public void LinkReachesHelpViewer2WithCatalogAndQuery()
		{
			string work = Redirector.NewFolder();
			Directory.CreateDirectory(Path.Combine(work, Catalogs, "VisualStudio11"));
			// The outer quotes keep the URL one argument; the escaped quote and backslash inside
			// must reach the viewer unchanged.
			Redirector.Run("\"ms-xhelp:///?method=f1&query=a\\\"b c\\d&product=VS\"", work);
			string arguments = Path.Combine(work, "hlpviewer-args.txt");
			// The file can appear after the program has ended, so it is polled for up to ten
			// seconds and then given 200 ms more to be written fully.
			for (int i = 0; i < 100 && !File.Exists(arguments); i++)
				Thread.Sleep(100);
			Thread.Sleep(200);
			Assert.Equal(new[] { "/catalogName", "VisualStudio11", "/helpQuery", "method=f1&query=a\"b c\\d&product=VS" },
				File.ReadAllLines(arguments));
		}

		[Fact]
		public void MissingCatalogIsReported()
		{
			string work = Redirector.NewFolder();
			Assert.Contains("Can't find the help viewer catalog folder", Redirector.Run("ms-xhelp:///?query=x", work));
			Directory.CreateDirectory(Path.Combine(work, Catalogs));
			Assert.Contains("Can't find the catalog in help viewer catalog folder", Redirector.Run("ms-xhelp:///?query=x", work));
		}
	}
}
