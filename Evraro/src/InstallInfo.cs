/*
 * Holds the values of a product's Uninstall registry entry under a fixed Name. On construction it
 * also finds the highest .NET Framework version listed under the machine's NDP setup key and
 * stores it in NetVer as a number such as 4.5.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Evraro.Tools;

namespace Evraro
{
    public class InstallInfo
    {
        public string Name { get; private set; }
        public string ProductName { get; set; }
        public string IconPath { get; set; }
        public string UninstallPath { get; set; }
        public string CompanyName { get; set; }
        public string HomeUrl { get; set; }
        public string Version { get; set; }
        public float NetVer { get; set; }
        public InstallInfo(string name)
        {
            this.Name = name;

            NetVer = 0f;
            RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP", false);
            foreach (string keyName in root.GetSubKeyNames())
            {
                switch (keyName)
                {
                    case "v2.0.50727":
                    case "v3.0":
                    case "v3.5":
                    case "v4":
                    case "v4.0":
                    case "v4.5":
                    case "v5":
                    case "v5.0":
                    case "v5.5":
                    case "v6":
                    case "v6.0":
                    case "v6.5":
                        // Takes at most three characters after the v, so v2.0.50727 gives 2.0,
                        // v4.5 gives 4.5 and v4 gives 4.
                        int len=keyName.Length>4?3:keyName.Length-1;
                        NetVer = Math.Max(NetVer, float.Parse(keyName.Substring(1, len), CultureInfo.InvariantCulture));
                        break;
                }
            }
            root.Close();
            // Zero means no listed subkey matched, so a log entry is written and NetVer stays 0.
            if (NetVer == 0f)
            {
                SysLog.WriteLog("获取 .net 版本异常", "");
            }
        }
    }
}
