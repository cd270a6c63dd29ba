/*
 * Tests Deploy and InstallInfo against the live registry and file system. WithNdp creates the keys
 * the code reads: the .NET setup NDP key with chosen version subkeys under LocalMachine, and the
 * CurrentVersion key under CurrentUser. It runs the test body and then deletes only what it added.
 * The tests cover writing, reading, updating and removing an uninstall entry, .NET version
 * detection and its log line, shortcut files, and running an assembly's installers both ways.
 */
using System;
using System.IO;
using System.Linq;
using Evraro;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class DeployTests
    {
        const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        // The first key of path that the hive lacks, which the test then makes and removes.
        static string FirstMissing(RegistryKey hive, string path)
        {
            // Tries each prefix in turn: "A\B\C" checks "A", then "A\B", then "A\B\C". It returns
            // the first one OpenSubKey cannot open, or null when all exist and nothing needs
            // removing later.
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string sub = string.Join("\\", parts, 0, i);
                using (RegistryKey key = hive.OpenSubKey(sub))
                    if (key == null) return sub;
            }
            return null;
        }

        // The keys that Windows always has, made here as the host's state.
        static void WithNdp(string[] versions, Action body)
        {
            const string current = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
            // The missing prefixes are recorded before anything is created, so the cleanup removes
            // only the topmost key this test added and leaves keys that were already there.
            string userMade = FirstMissing(Registry.CurrentUser, current);
            string machineMade = FirstMissing(Registry.LocalMachine, Ndp);
            Registry.CurrentUser.CreateSubKey(current).Close();
            RegistryKey ndp = Registry.LocalMachine.CreateSubKey(Ndp);
            foreach (string v in versions)
                ndp.CreateSubKey(v).Close();
            try
            {
                body();
            }
            finally
            {
                // Version subkeys go first; passing false means a key already gone does not throw.
                foreach (string v in versions)
                    ndp.DeleteSubKeyTree(v, false);
                ndp.Close();
                // Deleting the first key that was missing removes the whole tree made below it,
                // NDP included when the test created it.
                if (machineMade != null) Registry.LocalMachine.DeleteSubKeyTree(machineMade, false);
                if (userMade != null) Registry.CurrentUser.DeleteSubKeyTree(userMade, false);
            }
        }

        [Fact]
        public void ProductEntryAndNetVersion()
        {
            WithNdp(new[] { "v2.0.50727", "v4", "v4.5" }, () =>
            {
                // A fresh name per run keeps the entry from meeting a real product or a leftover
                // from an earlier run.
                string name = "EvraroTest" + Guid.NewGuid().ToString("N");
                var info = new InstallInfo(name)
                {
                    ProductName = "Product", IconPath = "/app/icon.ico", UninstallPath = "/app/uninstall",
                    CompanyName = "Company", HomeUrl = "http://localhost/", Version = "1.2"
                };
                // With "v2.0.50727", "v4" and "v4.5" listed, NetVer is expected to come out as
                // 4.5.
                Assert.Equal(4.5f, info.NetVer);
                try
                {
                    Deploy.RegionProduct(info);
                    var read = new InstallInfo(name);
                    Deploy.GetInstallInfo(read);
                    Assert.Equal(new[] { "Product", "/app/icon.ico", "/app/uninstall", "Company", "http://localhost/", "1.2" },
                        new[] { read.ProductName, read.IconPath, read.UninstallPath, read.CompanyName, read.HomeUrl, read.Version });

                    // SetRegionVer reports true only when an entry with that name exists; the
                    // suffixed name has none.
                    Assert.True(Deploy.SetRegionVer(name, "2.0"));
                    Assert.False(Deploy.SetRegionVer(name + "x", "2.0"));
                    Deploy.GetInstallInfo(read);
                    Assert.Equal("2.0", read.Version);
                    // Changing the version must leave the other stored fields as they were.
                    Assert.Equal("Product", read.ProductName);
                }
                finally
                {
                    // Removal sits in finally so a failed assertion does not leave the entry in
                    // the registry.
                    Deploy.UnRegionProduct(name);
                }
                // Once the entry is gone, GetInstallInfo changes nothing: the preset ProductName
                // survives and Version stays null.
                var after = new InstallInfo(name) { ProductName = "kept" };
                Deploy.GetInstallInfo(after);
                Assert.Equal("kept", after.ProductName);
                Assert.Null(after.Version);
            });
        }

        // Read while other tests go on writing the log.
        static int NetLogLines()
        {
            // SysLog appends to this same file, so it is opened with FileShare.ReadWrite to read
            // while writers keep it open; only lines containing ".net" are counted.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysLog.log");
            if (!File.Exists(log)) return 0;
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(l => l.Contains(".net"));
        }

        [Fact]
        public void NetVersionIsZeroAndLoggedWhenNoneIsListed()
        {
            WithNdp(new[] { "v1.1.4322" }, () =>
            {
                // With only "v1.1.4322" listed, NetVer is 0 and exactly one new ".net" line is
                // expected in the log.
                int before = NetLogLines();
                Assert.Equal(0f, new InstallInfo("none").NetVer);
                Assert.Equal(before + 1, NetLogLines());
            });
        }

        [Fact]
        public void CreateLinkSavesOneShortcutPerName()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // The paths mix / and \ on purpose; one .lnk per name is expected in dir/links.
                // WorkingDirectory is the target's folder, and IconLocation is "path,index".
                Deploy.CreateLink(dir + @"/app\run.exe", "-x 1", dir + "/app.ico", 2,
                    new[] { dir + @"/links\one", dir + @"/links\two" });
                foreach (string name in new[] { "one", "two" })
                {
                    Assert.Equal(new[] { "Target=" + dir + @"/app\run.exe", "Arguments=-x 1", "WorkingDirectory=" + dir + "/app", "IconLocation=" + dir + "/app.ico,2" },
                        File.ReadAllLines(dir + "/links/" + name + ".lnk"));
                }
                Assert.Throws<ArgumentOutOfRangeException>(() => Deploy.CreateLink(dir + "/run.exe", null, null, 0, new[] { dir + @"/links\three" }));
            }
            finally
            {
                // Cleanup runs in finally whatever the assertions do, removing the links and any
                // created folders.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RegServerRunsTheInstallerAndUnRegServerItsUninstall()
        {
            // RegServer is expected to leave installed.marker beside the assembly, and UnRegServer
            // to leave uninstalled.marker.
            string dll = typeof(MarkerInstaller).Assembly.Location;
            string dir = Path.GetDirectoryName(dll);
            // Markers from an earlier run are cleared first; File.Delete does not throw when the
            // file is absent.
            File.Delete(Path.Combine(dir, "installed.marker"));
            File.Delete(Path.Combine(dir, "uninstalled.marker"));
            Deploy.RegServer(dll);
            Assert.True(File.Exists(Path.Combine(dir, "installed.marker")));
            Assert.False(File.Exists(Path.Combine(dir, "uninstalled.marker")));
            Deploy.UnRegServer(dll);
            Assert.True(File.Exists(Path.Combine(dir, "uninstalled.marker")));
        }
    }
}
