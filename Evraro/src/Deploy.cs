/*
 * Manages a product's entry under the current user's Uninstall registry key, creates shell
 * shortcuts, and runs InstallUtil.exe on a service assembly. RegionProduct writes the entry from
 * an InstallInfo. GetInstallInfo reads it back by the same value names, SetRegionVer changes only
 * its version, and UnRegionProduct deletes it, all keyed by InstallInfo.Name. RegServer and
 * UnRegServer both go through RunCommand.
 */
using System;
using System.IO;
using System.Diagnostics;
using Evraro.Tools;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Evraro
{
    public class Deploy
    {
        private static string TempPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Templates); }
        }

        /// <summary>
        /// Overwrites DisplayVersion of an existing entry and returns false when any step throws,
        /// including when the entry is absent and OpenSubKey yields null.
        /// </summary>
        internal static bool SetRegionVer(string name, string ver)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name, true);
                key.SetValue("DisplayVersion", ver);
                key.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the entry. DeleteSubKey's false argument ignores a missing subkey and the catch
        /// swallows other failures, so this never throws.
        /// </summary>
        public static void UnRegionProduct(string name)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true);
                key.DeleteSubKey(name, false);
                key.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the entry or creates it, then writes all six display values, overwriting any
        /// earlier ones. Unlike the other registry helpers it catches nothing, so failures reach
        /// the caller.
        /// </summary>
        public static void RegionProduct(InstallInfo info)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion", true);
            key = key.CreateSubKey(@"Uninstall");
            key = key.CreateSubKey(info.Name);
            key.SetValue("DisplayIcon", info.IconPath);
            key.SetValue("DisplayName", info.ProductName);
            key.SetValue("DisplayVersion", info.Version);
            key.SetValue("Publisher", info.CompanyName);
            key.SetValue("UninstallString", info.UninstallPath);
            key.SetValue("URLInfoAbout", info.HomeUrl);
        }

        /// <summary>
        /// Fills info from the entry named info.Name, with empty strings for missing values. If the
        /// entry is absent the first read throws, the error is swallowed, and info keeps its
        /// earlier values.
        /// </summary>
        public static void GetInstallInfo(InstallInfo info)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + info.Name, false);
                info.IconPath = key.GetValue("DisplayIcon", "").ToString();
                info.ProductName = key.GetValue("DisplayName", "").ToString();
                info.Version = key.GetValue("DisplayVersion", "").ToString();
                info.UninstallPath = key.GetValue("UninstallString", "").ToString();
                info.CompanyName = key.GetValue("Publisher", "").ToString();
                info.HomeUrl = key.GetValue("URLInfoAbout", "").ToString();
                key.Close();
            }
            catch
            {
            }
        }

        public static void CreateLink(string tagFile, string args, string iconFile, int iconId, string[] linkFileNames)
        {
            // The working directory is everything before the last backslash, so C:\App\run.exe
            // gives C:\App. A path with no backslash makes Substring throw.
            string wkdir = tagFile.Substring(0, tagFile.LastIndexOf('\\'));

            NativeClasses.IShellLinkW link = NativeClasses.CreateShellLink();
            Marshal.ThrowExceptionForHR(link.SetPath(tagFile));
            if (args != null)
                Marshal.ThrowExceptionForHR(link.SetArguments(args));
            Marshal.ThrowExceptionForHR(link.SetWorkingDirectory(wkdir));
            if (iconFile != null)
                Marshal.ThrowExceptionForHR(link.SetIconLocation(iconFile, iconId));

            // One configured link object is saved under every name. Each name comes without
            // extension, its folder is created if needed, and .lnk is appended.
            foreach (string file in linkFileNames)
            {
                string dir = file.Substring(0, file.LastIndexOf('\\'));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                Marshal.ThrowExceptionForHR(((NativeClasses.IPersistFile)link).Save(file + ".lnk", true));
            }
        }
        /// <summary>
        /// 注册一个服务
        /// </summary>
        /// <param name="serverFile"></param>
        public static void RegServer(string serverFile)
        {
            // Quotes the path so spaces survive. The output that RunCommand returns is discarded.
            RunCommand("InstallUtil.exe", string.Format(@"""{0}"""
                 , serverFile));
        }
        /// <summary>
        /// 卸载一个服务
        /// </summary>
        /// <param name="serverFile"></param>
        public static void UnRegServer(string serverFile)
        {
            RunCommand("InstallUtil.exe", string.Format(@"/u ""{0}"""
                 , serverFile));
        }


        /// <summary>
        /// 执行程序，返回程序的输出
        /// </summary>
        /// <param name="fileName">程序</param>
        /// <param name="arguments">参数</param>
        private static string RunCommand(string fileName, string arguments)
        {
            Process p = new Process();
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = arguments;
            // Shell execution must be off for standard output to be redirected.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // The output is read to its end first, so a child that writes more than the pipe
            // holds is not blocked; then the wait for the exit takes at most 60 seconds.
            string str = p.StandardOutput.ReadToEnd();
            p.WaitForExit(60000);

            p.Close();
            return str;
        }
    }
}
