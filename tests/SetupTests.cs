/*
 * Runs the built setup executable as a child process in silent mode. The child inherits this
 * process's environment, so pointing ProgramFiles at a temp folder sends the install there. The
 * constructor also writes the Windows major version value that the setup checks. The second test
 * lowers it to see the setup refuse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace SesGuclendirici.Tests
{
    /// <summary>The built TalrotixSetup.exe, run as a user runs it (silent mode).</summary>
    public class SetupTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "talrotix-setup-" + Guid.NewGuid().ToString("N"));
        readonly string oldPf = Environment.GetEnvironmentVariable("ProgramFiles");
        /// <summary>
        /// CallerFilePath gives this source file's path. The first .. steps from the file to the
        /// tests folder, and the second to its parent, where the Setup project's Debug build output
        /// is expected.
        /// </summary>
        static readonly string Setup = Path.GetFullPath(Path.Combine(Here(), "..", "..", "Setup", "bin", "Debug", "net48", "TalrotixSetup.exe"));
        const string WinKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public SetupTests()
        {
            Env.Reset();
            Environment.SetEnvironmentVariable("ProgramFiles", root);
            using (var k = Registry.LocalMachine.CreateSubKey(WinKey)) k.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramFiles", oldPf);
            // Cleanup failures are ignored so they cannot mask the test's own result.
            try { Directory.Delete(root, true); } catch { }
        }

        static string Here([CallerFilePath] string file = "") { return file; }

        static int RunSetup(string arg)
        {
            using (var p = Process.Start(new ProcessStartInfo(Setup, arg) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void SilentInstallAndUpgradeKeepAutostart()
        {
            Assert.Equal(0, RunSetup("/S"));
            Assert.Equal("2.1.0", Health.InstalledVersion);
            Assert.True(Health.ChainOk());
            Assert.True(Prefs.AutoStart);
            Assert.Equal(Localizer.Code, Prefs.Language);

            Prefs.AutoStart = false;
            Assert.Equal(0, RunSetup("--silent"));
            // Running setup again upgrades in place and keeps autostart off, as the user left it.
            Assert.False(Prefs.AutoStart);
            Assert.True(Health.ChainOk());
        }

        [Fact]
        public void SilentSetupNeedsWindows10()
        {
            using (var k = Registry.LocalMachine.CreateSubKey(WinKey)) k.SetValue("CurrentMajorVersionNumber", 6, RegistryValueKind.DWord);
            try
            {
                // With major version 6, the setup exits with code 5 and installs nothing.
                Assert.Equal(5, RunSetup("/S"));
                Assert.False(Health.Installed);
            }
            finally
            {
                using (var k = Registry.LocalMachine.CreateSubKey(WinKey)) k.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
            }
        }
    }
}
