/*
 * Tests run the built program end to end against a private Mono registry folder and check its
 * printed transcript. The static constructor picks that folder before any registry access, and the
 * instance constructor empties SOFTWARE so each case sees only the entries it writes. AddEntry
 * writes uninstall entries under the 64-bit or the 32-bit view. RunProgram then launches the
 * program, collects all of its output, requires exit code 0 and returns the text for the
 * assertions.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PropEditor_RemoveApp_WinForms.Tests
{
    // Each case fills a fresh registry folder through Microsoft.Win32.Registry and starts the built
    // program as its own process on it, with stubs/ first on PATH, as a user starts it.
    public class ProgramTests
    {
        /// <summary>
        /// Registry path of the 32-bit view on 64-bit Windows; cases put entries here to check that
        /// the program reads this view too.
        /// </summary>
        const string Wow6432Node = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Uninstall64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Output folder that holds the built program; the stubs folder is found four levels above
        /// it.
        /// </summary>
        static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A new Guid per test run keeps separate runs from sharing one registry folder.
        /// </summary>
        static ProgramTests()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first registry access; the program inherits it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "PropEditor_RemoveApp_WinForms.Tests-" + Guid.NewGuid()));
        }

        /// <summary>
        /// xUnit builds a fresh instance for each case, so this clearing runs before every test.
        /// </summary>
        public ProgramTests()
        {
            // Passing false avoids an exception when SOFTWARE does not exist yet, as on a new
            // folder.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        static void AddEntry(string view, string keyName, string displayName, string displayVersion,
            string uninstallString, string installLocation = "")
        {
            // CreateSubKey opens the key if it already exists, so repeating a view and key name
            // overwrites the earlier values.
            using (var key = Registry.LocalMachine.CreateSubKey(view + @"\" + keyName))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", displayVersion);
                key.SetValue("UninstallString", uninstallString);
                key.SetValue("InstallLocation", installLocation);
            }
        }

        static string RunProgram()
        {
            // Quotes keep the program path as one argument if baseDir contains spaces.
            var psi = new ProcessStartInfo("mono", '"' + Path.Combine(baseDir, "PropEditor_RemoveApp_WinForms.exe") + '"');
            // Redirecting output and setting EnvironmentVariables both require shell execution to
            // be off.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(baseDir, "../../../../stubs"))
                + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var proc = Process.Start(psi))
            {
                // Reading to the end before WaitForExit stops a full output pipe from blocking the
                // child while the test waits.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(0, proc.ExitCode);
                // Normalizing CRLF lets the expected strings use \n on any platform.
                return output.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void OldInstallIsReportedAndUninstalledThroughMsiexec()
        {
            AddEntry(Uninstall64, "{AAA}", "SSMPropEditor 5.2", "5.2", "MsiExec.exe /X{AAA}");

            Assert.Equal(
                "Installed SSMPropEditor is found- SSMPropEditor 5.2\n" +
                "Uninstall string for SSMPropEditor is found- MsiExec.exe /X{AAA}\n" +
                "Starting to uninstall application\n" +
                "cmd.exe /c msiexec.exe /x {AAA}\n" +
                "Application uninstalled successfully!\n" +
                "Uninstallation staus:True\n",
                RunProgram());
        }

        [Fact]
        public void CurrentPluginAndOtherProductEntriesStartNothing()
        {
            // Each of these three entries should be passed over: a newer version, a plugin entry
            // and a product with another name.
            AddEntry(Uninstall64, "{CUR}", "SSMPropEditor 6.1", "6.1", "MsiExec.exe /X{CUR}");
            AddEntry(Uninstall64, "{PLG}", "SSMPropEditor Plugin", "5.2", "MsiExec.exe /X{PLG}", @"C:\Tools\ApplicationPlugins\");
            AddEntry(Wow6432Node, "{OTH}", "Other Editor", "5.2", "MsiExec.exe /X{OTH}");

            string output = RunProgram();

            Assert.Contains("Installed SSMPropEditor is found- SSMPropEditor 6.1\n", output);
            Assert.DoesNotContain("Plugin", output);
            Assert.DoesNotContain("Other", output);
            Assert.DoesNotContain("Starting to uninstall", output);
            Assert.EndsWith("Uninstallation staus:False\n", output);
        }

        [Fact]
        public void RegistryWithoutMatchingEntryReportsFalse()
        {
            AddEntry(Uninstall64, "{OTH}", "Other Editor", "5.2", "MsiExec.exe /X{OTH}");

            // Only the status line appears, so a non-matching entry prints nothing else.
            Assert.Equal("Uninstallation staus:False\n", RunProgram());
        }

        [Theory]
        [InlineData("{AAA}", "\"cmd.exe\" /uninstall", "cmd.exe /uninstall\n")]
        [InlineData("{123}", "", "cmd.exe /c start /MIN /wait msiexec.exe /x {123} /quiet\n")]
        [InlineData("{AAA}", "  MsiExec.exe /X{AAA}", "cmd.exe /c msiexec.exe /x {AAA}\n")]
        public void OtherUninstallStringsStartTheirUninstaller(string keyName, string uninstallString, string started)
        {
            AddEntry(Uninstall64, keyName, "SSMPropEditor 5.2", "5.2", uninstallString);

            Assert.Contains("Starting to uninstall application\n" + started + "Application uninstalled successfully!\n", RunProgram());
        }

        [Fact]
        public void UninstallerThatCannotStartReportsAProblem()
        {
            // This uninstaller name cannot be started from any folder on PATH.
            AddEntry(Uninstall64, "{AAA}", "SSMPropEditor 5.2", "5.2", "\"no-such-uninstaller\"");

            Assert.EndsWith("Starting to uninstall application\n" +
                "There was a problem uninstalling the application!\n" +
                "Uninstallation staus:False\n", RunProgram());
        }

        [Fact]
        public void UnparsableVersionInWow6432NodeSkipsOnlyItsEntry()
        {
            // The text "unknown" cannot be read as a version, yet the 64-bit entry must still be
            // uninstalled.
            AddEntry(Wow6432Node, "{BAD}", "SSMPropEditor", "unknown", "MsiExec.exe /X{BAD}");
            AddEntry(Uninstall64, "{AAA}", "SSMPropEditor 5.2", "5.2", "MsiExec.exe /X{AAA}");

            string output = RunProgram();

            Assert.DoesNotContain("/x {BAD}", output);
            Assert.Contains("Starting to uninstall application\ncmd.exe /c msiexec.exe /x {AAA}\n", output);
        }
    }
}
