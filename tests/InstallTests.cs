/*
 * Runs the installer code in-process against a private temp folder. The constructor points
 * ProgramFiles and ProgramData at subfolders of that folder. It then builds a kit folder holding a
 * copy of the program assembly and a small text file named as the engine, and makes the kit the
 * current directory. Install takes its files from there. Dispose restores all three before
 * deleting the folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SesGuclendirici.Tests
{
    /// <summary>--install, health, repair and removal in a folder of the test's own.</summary>
    public class InstallTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "talrotix-install-" + Guid.NewGuid().ToString("N"));
        readonly string kit, oldPf, oldPd, oldCwd = Environment.CurrentDirectory;

        public InstallTests()
        {
            Env.Reset();
            oldPf = Environment.GetEnvironmentVariable("ProgramFiles");
            oldPd = Environment.GetEnvironmentVariable("ProgramData");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "pf"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(root, "pd"));
            kit = Directory.CreateDirectory(Path.Combine(root, "kit")).FullName;
            File.Copy(typeof(Install).Assembly.Location, Path.Combine(kit, "Talrotix.exe"));
            File.WriteAllText(Path.Combine(kit, "TalrotixEngine.dll"), "engine");
            Environment.CurrentDirectory = kit;
        }

        public void Dispose()
        {
            // The working directory must leave root before Directory.Delete, since Windows refuses
            // to delete a folder that is a process's current directory.
            Environment.CurrentDirectory = oldCwd;
            Environment.SetEnvironmentVariable("ProgramFiles", oldPf);
            Environment.SetEnvironmentVariable("ProgramData", oldPd);
            Directory.Delete(root, true);
        }

        int RunInstall(string log, string autostart)
        {
            // The arguments are the same every time except the log path and the autostart flag,
            // which is given as "1" or "0".
            return Install.Run(new[] { "--install", log, "--lang", "tr", "--setlang", "tr", "--autostart", autostart });
        }

        [Fact]
        public void InstallRepairAndRemove()
        {
            string log = Path.Combine(root, "install.txt");
            Assert.Equal(0, RunInstall(log, "1"));
            string text = File.ReadAllText(log);
            // Every step of a successful install must appear in the log file.
            foreach (string step in new[] { "copied Talrotix.exe", "copied TalrotixEngine.dll", "engine registered", "version 2.1.0", "autostart True", "icon written", "done" })
                Assert.Contains(step, text);
            string dir = Path.GetDirectoryName(AppConstants.ExePath);
            Assert.True(File.Exists(Path.Combine(dir, "Talrotix.ico")));
            Assert.Equal("2.1.0", Health.InstalledVersion);
            Assert.True(Health.ChainOk());
            Assert.True(Prefs.AutoStart);
            using (var k = Registry.LocalMachine.OpenSubKey(Health.Root)) Assert.Equal("tr", k.GetValue("Language"));

            // repair brings back a deleted engine, through the installed program's own --install
            File.Delete(Health.EnginePath);
            Assert.False(Health.ChainOk());
            string repairLog;
            Assert.Equal(0, Install.Repair(out repairLog));
            Assert.Contains("done", repairLog);
            Assert.True(Health.ChainOk());

            // Remove must undo every piece: the install flag, the chain, autostart, the program
            // folder, and both the CLSID and APO registry keys.
            Install.Remove();
            Assert.False(Health.Installed);
            Assert.False(Health.ChainOk());
            Assert.False(Prefs.AutoStart);
            Assert.False(Directory.Exists(dir));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Health.ClsidKey));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Health.ApoKey));
        }

        [Fact]
        public void InstallWithoutEngineFailsAndSaysWhy()
        {
            File.Delete(Path.Combine(kit, "TalrotixEngine.dll"));
            string log = Path.Combine(root, "install.txt");
            Assert.NotEqual(0, RunInstall(log, "0"));
            // The failure message names the full path where the engine was expected, inside the
            // kit folder.
            Assert.Contains("FAILED: missing " + Path.Combine(kit, "TalrotixEngine.dll"), File.ReadAllText(log));
            Assert.False(Health.Installed);
        }
    }
}
