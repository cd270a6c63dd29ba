/*
 * Mutable value type grouping a file's name, version, date, size and Md5 text, with no validation.
 */
using System;

namespace Evraro.Updater
{
    /// <summary>
    /// 文件信息
    /// </summary>
    public struct FileItem
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public DateTime Date { get; set; }
        public double Size { get; set; }
        public string Md5 { get; set; }
    }
}
