/*
 * Runs the program in a fresh work folder and checks what it prints: an unknown argument prints
 * the banner and usage, and no argument reports that nothing was registered.
 */
using Xunit;

namespace HelpViewerRedirector.Tests
{
	public class ConsoleTests
	{
		[Fact]
		public void UnknownArgumentPrintsUsage()
		{
			string output = Redirector.Run("something-else", Redirector.NewFolder());
			Assert.Contains("Help Viewer redirector", output);
			Assert.Contains("Copyright (c) Example Tools. 2014", output);
			Assert.Contains("Usage: HelpViewerRedirector [<MS-XHelp URL>]", output);
			Assert.Contains("Press any key to close", output);
		}

		[Fact]
		public void NoArgumentWithoutHelpViewer1RegistersNothing()
		{
			// With no registry given, Run uses a new empty folder as the registry, so the help
			// viewer 1.0 key is absent.
			string output = Redirector.Run("", Redirector.NewFolder());
			Assert.Contains("Cannot find registry key for help viewer 1.0\nHelp Viewer Redirector not registered", output);
		}
	}
}
