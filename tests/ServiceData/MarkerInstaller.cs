using System.ComponentModel;
using System.Configuration.Install;
using System.IO;

// Test data for Deploy.RegServer and UnRegServer: an Installer that leaves a marker file beside
// its assembly when it is installed or uninstalled.
[RunInstaller(true)]
public class MarkerInstaller : Installer
{
    public MarkerInstaller()
    {
        string dir = Path.GetDirectoryName(typeof(MarkerInstaller).Assembly.Location);
        BeforeInstall += (s, e) => File.WriteAllText(Path.Combine(dir, "installed.marker"), "");
        BeforeUninstall += (s, e) => File.WriteAllText(Path.Combine(dir, "uninstalled.marker"), "");
    }
}
