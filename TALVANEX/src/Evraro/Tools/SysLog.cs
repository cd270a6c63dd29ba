using System;
using System.IO;

namespace Evraro.Tools
{
    /// <summary>
    /// 系统日志
    /// </summary>
    public static class SysLog
    {
        private static readonly Object logLock = new Object();

        /// <summary>
        /// Appends one timestamped line with title and info to SysLog.log beside the running
        /// program; callers on several threads are written one after another.
        /// </summary>
        public static void WriteLog(String title, String info)
        {
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysLog.log"), String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, title, info, Environment.NewLine));
                }
                catch (IOException)
                {
                    // A log line that cannot be written, e.g. while another program reads the
                    // file, is dropped rather than failing the caller.
                }
            }
        }
    }
}
