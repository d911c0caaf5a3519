using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.Linq;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace HelpViewerRedirector
{
	class Program
	{
		// you may need to change this to get it to work but normal url have worked for me back to SQL 2008
		const string serviceURL = "http://services.mtps.microsoft.com/serviceapi/products/";
		/// <summary>
		/// The service pages are XHTML, so every element lookup must use this namespace or it
		/// matches nothing.
		/// </summary>
		static XNamespace w3ns =XNamespace.Get("http://www.w3.org/1999/xhtml");
		static void Main(string[] args)
		{
			// The prefix check is case-sensitive. Any other first argument is treated as console
			// use.
			if (args.Length >0 && args[0].StartsWith("ms-xhelp"))
			{
				try
				{
					// we have been called from the help viewer for a help page.
					RedirectHelpRequest(args);
				}
				catch (Exception e)
				{
					// we can't process the request so quit and put the error on screen
					// don't try to use helpviewer 1.0
					Console.WriteLine (e.Message);
					// Waits for a key so the error stays readable in the console window opened for
					// the viewer's request.
					Console.ReadKey();
				}

			}
			else
			{
				try
				{
					// called by a user to register or unregister this exe as the redirector
					OutputConsoleHeader();
					if (args.Length > 0)
					{
						// we only support download but in the past we have supported
						// better versions of downloading and process bol files					
						if (args[0] == "download")
						{
							DownloadMSHAFilesFromMicrosoft();
						}
						else if (args.Length > 0)
						{
							OutputConsoleUsage();
						}
					}
					else
					{
	
						// check that help viewer 1 is installed otherwise
						// we are wasting our time.
						if (!IsHelpViewer1Installed())
						{
							Console.WriteLine("Cannot find registry key for help viewer 1.0\nHelp Viewer Redirector not registered");
							// Xp can't install Help Viewer 2
						}
						else
							// we are installed and the user just double clicked us
							RegisterOrUnregister();

					}
				}
				catch (System.Security.SecurityException e)
				{
					Console.WriteLine(e.Message);
					Console.WriteLine("");
					Console.WriteLine("Cannot do stuff due to permissions,\nRun as administrator");
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					Console.WriteLine("");
					Console.WriteLine("Cannot do stuff");
				}
				Console.WriteLine("\nPress any key to close");
				Console.ReadKey();
			}
		}

		/// <summary>
		/// The same command key that RegisterOrUnregister rewrites is the sign that viewer 1 is
		/// present.
		/// </summary>
		private static bool IsHelpViewer1Installed()
		{
			// check that help viewer 1 is installed otherwise
			// we are wasting our time.
			return Registry.ClassesRoot.OpenSubKey(@"MS-XHelp\shell\open\command") != null;
		}


		#region redirect calls

		/// <summary>
		/// Redirect the help request to the version 2 viewer		
		/// </summary>
		static void RedirectHelpRequest(string[] args)
		{
			// called from help viewer 1 because a link has been clicked
			string huri = args[0];
			// start by removing the initial ms-xhelp to leave the query string
			string query = huri.Substring(13);

			// find teh path to the help viewer 2 executable and it's catalog folder
			string hv2exe;
			string catalogPath = @"C:\ProgramData\Microsoft\HelpLibrary2\Catalogs";
			if (FindHelpViewerExe(out hv2exe))			
			{
				// find the folder with the catalog in it otherwise there's no point
				// redirecting
				if (Directory.Exists(catalogPath))
				{
				
					// in theory you can change the folder name of the catalog to something else
					// so we get the details of the first folder name in the catalog folder
					// it's up to the user to decide what to do if that happens.
					if (Directory.GetDirectories(catalogPath).Length > 0)
					{
						// When several catalogs exist, only the first folder returned is used.
						string catalogName = Path.GetFileName(
							Directory.GetDirectories(catalogPath)[0]);
						// Both values are quoted so that catalog names or queries containing
						// spaces or quotes reach HlpViewer as single arguments.
						ProcessStartInfo psi = new ProcessStartInfo(hv2exe,
							String.Format(@"/catalogName {0} /helpQuery {1}", QuoteArgument(catalogName), QuoteArgument(query)));
						Process.Start(psi);
					}
					else
						throw new Exception(String.Format("Can't find the catalog in help viewer catalog folder \n{0}",catalogPath));

				}
				else
				{
					throw new Exception(String.Format("Can't find the help viewer catalog folder \n{0}", catalogPath));
				}

			}
			else
			{
				throw new Exception("Can't find the help viewer 2.0 executable");
			}
			
		}

		/// <summary>
		/// Wraps a value in double quotes so the Windows command-line parser reads it back as one
		/// argument. Backslashes only need escaping when they come before a quote, so runs of them
		/// are counted rather than copied.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			// wrap the value so it is read back as a single command line argument
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				// A run of n backslashes before a quote becomes 2n+1 so the quote stays literal.
				// For example, a\"b becomes "a\\\"b".
				if (c == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);
				// The pending run has been written, so counting starts again for the next run.
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so they do not escape the closing quote. For
			// example, C:\dir\ becomes "C:\dir\\".
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// The first existing file wins. v2.1 is tried before v2.0, Program Files (x86) before
		/// Program Files, and every drive for each of those. On false, FullPath still holds the
		/// last candidate tried.
		/// </summary>
		private static bool FindHelpViewerExe(out string FullPath)
		{

			// these are the possible paths we have seen help viewer 2 on
			string[] PossiblePaths = { @"{0}{1}\Microsoft Help Viewer\v2.1\HlpViewer.exe", @"{0}{1}\Microsoft Help Viewer\v2.0\HlpViewer.exe" };
			string[] PossibleSubPaths = {"Program Files (x86)", "Program Files"};
			FullPath = "";
			foreach (var path in PossiblePaths)
				foreach (var subpath in PossibleSubPaths)
					foreach(var drv in DriveInfo.GetDrives())
					{
						// drv.Name carries the root separator, so "C:\" gives C:\Program Files
						// (x86)\Microsoft Help Viewer\v2.1\HlpViewer.exe.
						FullPath=string.Format(path,drv.Name,subpath);
						if (File.Exists(FullPath))
							return true;
					}
			return false;
		}

		#endregion

		#region register /unregister	
		/// <summary>
		/// Keys are opened writable, which needs administrator rights. A SecurityException here is
		/// reported by Main. Main only calls this after IsHelpViewer1Installed has seen the command
		/// key.
		/// </summary>
		static void RegisterOrUnregister()
		{
			RegistryKey MSXHelpKey = Registry.ClassesRoot.OpenSubKey(@"MS-XHelp\shell\open\command", true);
			// The ddeexec key may be absent, so both branches accept null for it.
			RegistryKey DDEExecKey = Registry.ClassesRoot.OpenSubKey(@"MS-XHelp\shell\open\ddeexec\application", true);
			object val = MSXHelpKey.GetValue("");
			// check if the Help viewer redirector has been registered, registered -> unregister
			if (val.ToString().Contains("HelpLibAgent"))			
				RegisterApplication(MSXHelpKey, DDEExecKey, val);
			else
				UnregisterApplication(MSXHelpKey, DDEExecKey);

		}

		static void UnregisterApplication(RegistryKey MSXHelpKey, RegistryKey DDEExecKey)
		{
			// work out what was originally registered and restore it
			Console.WriteLine("Unregistering for help viewer requests");
			// "novalue" means no backup exists, and the restore is skipped. The backup is deleted
			// after restoring, so a second unregister changes nothing.
			string oldValue = (string)MSXHelpKey.GetValue("backup", "novalue");
			if (oldValue != "novalue")
			{
				MSXHelpKey.SetValue("", oldValue, RegistryValueKind.String);
				MSXHelpKey.DeleteValue("backup");
			}

			if (DDEExecKey != null)
			{
				string ddeexecOldValue = (string)DDEExecKey.GetValue("backup", "novalue");
				if (ddeexecOldValue != "novalue")
				{
					DDEExecKey.SetValue("", ddeexecOldValue, RegistryValueKind.String);
					DDEExecKey.DeleteValue("backup");
				}
			}
			Console.WriteLine("Unregistering complete");
		}

		static void RegisterApplication(RegistryKey MSXHelpKey, RegistryKey DDEExecKey, object val)
		{
			Console.WriteLine("Getting path to the help viewer redirector ");
			string path = GetExePath();
			Console.WriteLine("Registering \"{0}\"\n as target for help viewer requests", path);
			// The backup must be written before the default value is overwritten, or unregistering
			// has nothing to restore.
			MSXHelpKey.SetValue("backup", val, RegistryValueKind.String);
			// "%1" delivers the ms-xhelp URL as args[0], which Main recognises by its prefix.
			MSXHelpKey.SetValue("", String.Format("\"{0}\" \"%1\"", path), RegistryValueKind.String);
			if (DDEExecKey != null)
			{
				// A missing default value is backed up as an empty string, so unregistering
				// restores an empty value rather than skipping.
				DDEExecKey.SetValue("backup", DDEExecKey.GetValue("", ""), RegistryValueKind.String);
				DDEExecKey.SetValue("", "HelpViewerRedirector", RegistryValueKind.String);
			}
		}

		static string GetExePath()
		{
			// This path is both the registered command and the folder where .msha files are
			// written.
			return System.Reflection.Assembly.GetEntryAssembly().Location;
		}

		#endregion

		#region Download catalogs

		// Check if you have permissions and then if you have call the the download code.
		static void DownloadMSHAFilesFromMicrosoft()
		{
			// The probe prints its own failure message, so nothing else is reported here.
			if (CanYouAccessTheDownloadSite())
			{
				try
				{
					Console.WriteLine("Downloading BOL configuration files from MS");
					// Get the books available from Microsoft Online
					Console.WriteLine("Loading available Books for Help Viewer to find SQL Server books");
					// Loading requires the page to be well-formed XML.
					XDocument Catalog = XDocument.Load(serviceURL);

					// search the main product page for the SQL Server product
					// this can't be a single call in LINQ because we must swith to a list
					// before we can collect data from within lamda functions
					List<XElement> sqlProd = (from div in Catalog.Descendants(w3ns + "div")
											  where (string)div.Attribute("class") == "product-group" &&
													div.Descendants(w3ns + "span").Any(s => s.Value == "SQL Server")
											  select div).ToList();
					if (sqlProd.Count == 0)
						throw new Exception(String.Format("Can't find SQL Server Product group check the service URL contains SQL Server\n,{0}",serviceURL));
					// find the URL for the specific product page
					string prodURL = GetLinkFromNode(sqlProd[0], "product-group-link");
					if (prodURL == null)
						throw new Exception(String.Format("Can't find URL for the product group looking for href \nof first anchor in the SQL Server Product\ncheck the service URL contains SQL Server\n,{0}",serviceURL));

					// serviceURL ends in '/', so the relative link is appended without an added
					// separator.
					string SQLProdURL = Path.Combine(serviceURL, prodURL);
					// read all the product versions available
					Console.WriteLine("Loading available SQL Server books");
					XDocument ProductPage = XDocument.Load(SQLProdURL);
					// pull out the product elements that allow us to get to each product version
					var products = (from div in ProductPage.Descendants(w3ns + "div")
									where (string)div.Attribute("class") == "product"
									select div).ToList();

					// each product version must be processed
					foreach (var product in products)
					{

						// find the name of the product from the first span node
						string ProdName = (from span in product.Elements(w3ns + "span")
										   where (string)span.Attribute("class") == "name"
										   select span).FirstOrDefault().Value;
						Console.WriteLine("Processing books for {0}", ProdName);
						// find teh URL for this product version
						string ProdVerURL = GetLinkFromNode(product, "product-link");
						// With a single element, Path.Combine returns it unchanged, so this is
						// plain concatenation.
						string pageURL = Path.Combine(new[] { serviceURL + ProdVerURL });
						// load the product version page that contain all the links to
						// all the books available for this version
						XDocument ProdVerPage = XDocument.Load(pageURL);
						var prodverBooks = (from div in ProdVerPage.Descendants(w3ns + "div")
											where (string)div.Attribute("class") == "book"
											select div).ToList();

						foreach (var book in prodverBooks)
						{
							// each book has a set of links, we need to generate
							// a book configuration file for it.
							SaveBookToMSHA(serviceURL, ProdName, book);
						}
					}
					Console.WriteLine("Download Complete\n");
				}
				catch (Exception e)
				{
					Console.WriteLine("Error - {0}", e.Message);
				}
			}
		}

		private static bool CanYouAccessTheDownloadSite()
		{
			// check we can get the root of the download site.
			try
			{
				WebRequest webRequest = WebRequest.Create(serviceURL);
				using (var resStatus = (HttpWebResponse)webRequest.GetResponse())
				{
					// 304 Not Modified is accepted as reachable, as well as 200.
					if (resStatus.StatusCode != HttpStatusCode.OK && resStatus.StatusCode != HttpStatusCode.NotModified)
						throw new Exception(String.Format("Invalid Response code  - {0}", resStatus.StatusCode));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Can't access the BOL download service\n{0}\nError - {1}", serviceURL, e.Message);
				return false;
			}
			return true;
		}

		// Save the downloaded data in a format that help viewer 2 can work with.
		static void SaveBookToMSHA(string serviceURL, string ProdName, XElement book)
		{
			// find where we are installed so we can put our result back there.
			string targetFolder = Path.GetDirectoryName(GetExePath());
			// get the title name for the book
			string bookTitle = String.Format("{0}_{1}", ProdName, (from span in book.Elements(w3ns + "span")
					 where (string)span.Attribute("class") == "name"
					 select span).FirstOrDefault().Value);
			Console.WriteLine("{0} - Generating import file",bookTitle);
			// find teh URL for this book page
			string bookURL = GetLinkFromNode(book, "book-link");
			// create the target file name
			string targetMSHA = Path.ChangeExtension(Path.Combine(targetFolder, bookTitle), ".msha");
			string pageURL = Path.Combine(serviceURL, bookURL);
			// load the book details page

			XDocument BookPage = XDocument.Load(pageURL);
			// change the details to make it work for help viewer two
			Console.WriteLine("{0} - Correcting file for Help Viewer 2.0", bookTitle);
			XElement BookBody = (BookPage.Descendants(w3ns + "body").FirstOrDefault());
			BookBody.SetAttributeValue("class", "vendor-book");
			// add a new product span to the details of the book, the details box
			// is class details in a div element after the body tag in the help
			// file.
			IEnumerable<XElement> BookDetailDiv = (from body in BookPage.Descendants(w3ns + "body")
												   from div in body.Descendants(w3ns + "div")
												   where (string)div.Attribute("class") == "details"
												   select div);
			// The query is lazy, so this call and each later use re-run it over the document.
			if (BookDetailDiv.Count() == 0)
				throw new Exception("Can't find Book Details Div to add the product");

			XElement prodDesc = new XElement(w3ns + "span");
			prodDesc.SetAttributeValue("class", "product");
			prodDesc.SetValue(ProdName);
			XElement BookNameNode = (from span in BookDetailDiv.Elements(w3ns + "span")
									 where (string)span.Attribute("class") == "name"
									 select span).FirstOrDefault();
			// The book's name span is renamed to match the Product_Book file title.
			BookNameNode.Value = bookTitle;
			// The product span goes right after the first child node of the first details div,
			// which may be a text node.
			BookDetailDiv.First().FirstNode.AddAfterSelf(prodDesc);
			// write the contents to the target file.
			Console.WriteLine("{0} - Saving file", bookTitle);
			// An existing .msha file with the same name is overwritten.
			BookPage.Save(targetMSHA);
		}

		/// <summary>
		/// Only direct anchor children are searched, and the first one with the matching class is
		/// used.
		/// </summary>
		private static string GetLinkFromNode(XElement book, string linkName)
		{
			// find teh URL for a product from the node passed.
			return (from anchor in book.Elements(w3ns + "a")
					where (string)anchor.Attribute("class") == linkName
					select anchor).FirstOrDefault().Attribute("href").Value;
		}

		#endregion

		#region screen front end

		static void OutputConsoleUsage()
		{
			Console.WriteLine("Usage: HelpViewerRedirector [<MS-XHelp URL>]");
			Console.WriteLine("");
			Console.WriteLine(@"Example: HelpViewerRedirector ""ms-xhelp:///?method=f1&query=msdnstart&product=Contoso&productVersion=100&locale=en-US""");
			Console.WriteLine("");
			Console.WriteLine("If called with no arguments the application register or unregisters itself as the target for the MS-XHelp URL");
		}

		static void OutputConsoleHeader()
		{
			Console.WriteLine("Help Viewer redirector");
			Console.WriteLine("Copyright (c) Example Tools. 2014");
			Console.WriteLine("");
		}

		#endregion
	}
}
