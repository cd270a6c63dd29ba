using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Evraro.Tools
{
    /// <summary>
    /// 加密与压缩
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// The file's MD5 as hex text.
        /// </summary>
        public static String GetFileMD5(String path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
            }
        }

        /// <summary>
        /// The bytes compressed with GZip.
        /// </summary>
        public static byte[] ZipCompress(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
            {
                zip.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }
    }
}
