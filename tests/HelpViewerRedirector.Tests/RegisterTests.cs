/*
 * Runs a shell script that sets up a help viewer 1.0 registration in a new Mono registry folder,
 * then runs the program twice against that same registry. The first run puts in its own command
 * and DDE application and keeps the old values under backup; the second run puts the old values
 * back.
 */
using System.IO;
using Xunit;

namespace HelpViewerRedirector.Tests
{
	public class RegisterTests
	{
		const string Command = "ms-xhelp/shell/open/command";
		const string Application = "ms-xhelp/shell/open/ddeexec/application";

		[Fact]
		public void FirstRunRegistersAndSecondRestoresHelpViewer1()
		{
			string registry = Redirector.NewFolder();
			Redirector.Start("bash", "\"" + Path.Combine(Redirector.Stubs, "install-helpviewer1.sh") + "\" OwnHelpAgent",
				Redirector.NewFolder(), registry).WaitForExit();
			// Kept to compare with the backup copy after registering and with the restored value
			// after unregistering.
			string command = Redirector.Value(registry, Command, "");
			Assert.Contains("HelpLibAgent", command);
			Assert.Equal("OwnHelpAgent", Redirector.Value(registry, Application, ""));

			Assert.Contains("Registering", Redirector.Run("", Redirector.NewFolder(), registry));
			Assert.Equal("\"" + Redirector.Exe + "\" \"%1\"", Redirector.Value(registry, Command, ""));
			Assert.Equal(command, Redirector.Value(registry, Command, "backup"));
			Assert.Equal("HelpViewerRedirector", Redirector.Value(registry, Application, ""));
			Assert.Equal("OwnHelpAgent", Redirector.Value(registry, Application, "backup"));

			Assert.Contains("Unregistering complete", Redirector.Run("", Redirector.NewFolder(), registry));
			Assert.Equal(command, Redirector.Value(registry, Command, ""));
			Assert.Equal("OwnHelpAgent", Redirector.Value(registry, Application, ""));
		}
	}
}
