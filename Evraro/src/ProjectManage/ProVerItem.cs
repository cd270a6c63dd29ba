using System.Collections.Generic;

namespace Evraro.ProjectManage
{
    /// <summary>
    /// 项目版本文件
    /// </summary>
    public class ProVerItem
    {
        /// <summary>
        /// Relative file path to its compressed contents.
        /// </summary>
        public Dictionary<string, byte[]> FileInfos { get; } = new Dictionary<string, byte[]>();
        /// <summary>
        /// Relative file path to its compressed contents, for the file list.
        /// </summary>
        public Dictionary<string, byte[]> FileListInfos { get; } = new Dictionary<string, byte[]>();
    }
}
