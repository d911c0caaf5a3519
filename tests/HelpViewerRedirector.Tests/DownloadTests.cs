/*
 * Checks the download command by running the program with http_proxy pointed at a local Python
 * script, which serves the pages of a catalog folder, then inspecting the .msha files saved beside
 * a copied exe. Download starts that script on a free port, polls until the port accepts
 * connections, runs the program, and kills the script whatever happens. The success test compares
 * the saved file names and their XHTML content. The failure test covers a proxy that does not
 * answer and a catalog without the expected product group.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace HelpViewerRedirector.Tests
{
	public class DownloadTests
	{
		static readonly XNamespace w3ns = "http://www.w3.org/1999/xhtml";

		// a copy of the exe in its own folder, where the .msha files land
		static string CopyExe()
		{
			// Each copy sits in its own new temp folder, so the later *.msha listing holds only
			// files from this run.
			string exe = Path.Combine(Redirector.NewFolder(), "HelpViewerRedirector.exe");
			File.Copy(Redirector.Exe, exe);
			return exe;
		}

		static int FreePort()
		{
			// Port 0 lets the OS pick an unused port; it is released before returning, so another
			// process could take it in between.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// runs the download through the stand-in help service serving catalog
		static string Download(string exe, string catalog)
		{
			int port = FreePort();
			Process service = Redirector.Start("python3",
				string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Redirector.Stubs, "help-service.py"), port, catalog), Redirector.NewFolder());
			try
			{
				// Up to 100 tries, 100 ms apart (about ten seconds), until the script accepts a
				// TCP connection; after that the program runs regardless.
				for (int i = 0; i < 100; i++)
					try { new TcpClient("127.0.0.1", port).Close(); break; }
					catch (SocketException) { Thread.Sleep(100); }
				return Redirector.Run("download", Redirector.NewFolder(), proxy: "http://127.0.0.1:" + port, exe: exe);
			}
			finally
			{
				service.Kill();
			}
		}

		[Fact]
		public void DownloadSavesEachSqlServerBook()
		{
			// the sample catalog's pages, each with a div that has no class as well
			string catalog = Redirector.NewFolder();
			foreach (string page in Directory.GetFiles(Path.Combine(Redirector.Stubs, "catalog")))
				File.WriteAllText(Path.Combine(catalog, Path.GetFileName(page)), File.ReadAllText(page).Replace("</body>", "<div>Footer</div></body>"));
			string exe = CopyExe();
			Assert.Contains("Download Complete", Download(exe, catalog));
			string folder = Path.GetDirectoryName(exe);
			Assert.Equal(new[] { "SQL Server 2012_Database Engine.msha", "SQL Server 2012_Integration Services.msha", "SQL Server 2014_Database Engine.msha" },
				Directory.GetFiles(folder, "*.msha").Select(Path.GetFileName).OrderBy(f => f));

			XElement body = XDocument.Load(Path.Combine(folder, "SQL Server 2012_Integration Services.msha")).Descendants(w3ns + "body").Single();
			Assert.Equal("vendor-book", (string)body.Attribute("class"));
			XElement[] details = body.Element(w3ns + "div").Elements().ToArray();
			Assert.Equal("product", (string)details[1].Attribute("class"));
			Assert.Equal("SQL Server 2012", details[1].Value);
			Assert.Equal("SQL Server 2012_Integration Services", details.Single(s => (string)s.Attribute("class") == "name").Value);
		}

		[Fact]
		public void DownloadReportsWhatItCannotGet()
		{
			string exe = CopyExe();
			// Nothing listens on a port just freed by FreePort, so the proxy connection fails.
			string output = Redirector.Run("download", Redirector.NewFolder(), proxy: "http://127.0.0.1:" + FreePort(), exe: exe);
			Assert.Contains("Can't access the BOL download service", output);

			string catalog = Redirector.NewFolder();
			File.WriteAllText(Path.Combine(catalog, "index.xhtml"),
				"<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><div class=\"product-group\"><span>Other</span></div></body></html>");
			Assert.Contains("Error - Can't find SQL Server Product group", Download(exe, catalog));
			Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(exe), "*.msha"));
		}
	}
}
