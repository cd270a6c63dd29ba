/*
 * Gathers file metadata for an updater, moves files, and encrypts files with a password. Directory
 * walks build relative keys by removing a root path plus the directory separator. That key form
 * appears in the File entries GetFileList produces, in GetFilesFromXml output and in the ProVerItem
 * dictionaries, so these only line up when callers pass the same root. IsLackFile compares the
 * saved fileList.xml with a fresh JSON scan of the folder, while FindFiles and FindFileList first
 * seed a ProVerItem dictionary with empty placeholders and then fill it with compressed bytes.
 * CreateBat and UpdateBat turn a staging folder into a copy-and-delete batch script, and
 * EncryptFile and DecryptFile share one file layout, key derivation and marker.
 */
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using Evraro.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Evraro.ProjectManage;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Evraro.Updater
{
    /// <summary>
    /// All members are static; apart from the constants, the only shared state is the random
    /// generator used by the encryption methods.
    /// </summary>
    public class FileDeal
    {
        /// <summary>
        /// Fixed marker written right after the stored length inside the encrypted stream;
        /// DecryptFile compares it before reading any file data.
        /// </summary>
        private const ulong FC_TAG = 0xFC010203040506CF;
        /// <summary>
        /// Chunk size for encryption and decryption, 131072 bytes; DecryptFile also uses it to
        /// split the stored length into full chunks and a remainder.
        /// </summary>
        private const int BUFFER_SIZE = 128 * 1024;

        /// <summary>
        /// On success messageStr is replaced by the first IPv4 address in the DNS result. If the
        /// name resolves only to non-IPv4 addresses, the string is left as passed in and true is
        /// still returned. On any exception the string holds the exception message and false is
        /// returned, so callers must check the result before using the string as an address.
        /// </summary>
        public static bool DomainToIp(ref string messageStr)
        {
            bool result = true;
            try
            {
                IPHostEntry ipHost = Dns.GetHostEntry(messageStr);
                IPAddress[] ipAddr = ipHost.AddressList;

                foreach (IPAddress ip in ipAddr)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        messageStr = ip.ToString();
                        break;
                    }
                }
            }
            catch(Exception e)
            {
                result = false;
                messageStr = e.Message;
                SysLog.WriteLog("DomainToIp", "Failed, Error:" + e.Message);
            }
            
            return result;
        }

        /// <summary>
        /// Builds XML File elements with no root, emitting subfolders before the files of the
        /// folder itself. Key is the full path with rootPath plus the directory separator removed:
        /// rootPath C:\App and file C:\App\bin\a.dll give bin\a.dll, so rootPath must not end in
        /// a separator. Version joins the four file version parts, Date uses invariant yyyy/MM/dd
        /// HH:mm:ss, and the MD5 step reads every file in full.
        /// </summary>
        public static string GetFileList(DirectoryInfo dirInfo, string rootPath)
        {
            string fileListStr = "";
            DirectoryInfo[] dirArr = dirInfo.GetDirectories();
            FileInfo[] fileArr;
            FileVersionInfo fileVersion;

            foreach (DirectoryInfo item in dirArr)
            {
                fileListStr += GetFileList(item, rootPath);
            }

            fileArr = dirInfo.GetFiles();

            foreach (FileInfo item in fileArr)
            {
                fileVersion = FileVersionInfo.GetVersionInfo(item.FullName);

                fileListStr += string.Format("<File Key=\"{0}\" Version=\"{1}\" Date=\"{2}\" Size=\"{3}\" MD5=\"{4}\" />", 
                    item.FullName.Replace(rootPath + Path.DirectorySeparatorChar, ""),
                    fileVersion.FileMajorPart.ToString()+"."+ fileVersion.FileMinorPart.ToString() + "." + fileVersion.FileBuildPart.ToString()+ "." + fileVersion.FilePrivatePart.ToString(),
                    item.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo),
                    item.Length,
                    Encryption.GetFileMD5(item.FullName));
            }

            return fileListStr;
        }

        /// <summary>
        /// Same walk as GetFileList but emits JSON objects, each followed by a comma, so the result
        /// is not valid JSON on its own; IsLackFile drops the last comma and wraps the rest in an
        /// array. Size is written as a JSON string.
        /// </summary>
        public static string GetFileListJson(DirectoryInfo dirInfo, string rootPath)
        {
            string fileListStr = "";
            DirectoryInfo[] dirArr = dirInfo.GetDirectories();
            FileInfo[] fileArr;
            FileVersionInfo fileVersion;

            foreach (DirectoryInfo item in dirArr)
            {
                fileListStr += GetFileListJson(item, rootPath);
            }

            fileArr = dirInfo.GetFiles();

            foreach (FileInfo item in fileArr)
            {
                fileVersion = FileVersionInfo.GetVersionInfo(item.FullName);

                // The key is relative to rootPath, as in GetFileList, and escaped as a JSON string.
                fileListStr += "{" +
                    "\"Key\":" + JsonConvert.ToString(item.FullName.Replace(rootPath + Path.DirectorySeparatorChar, "")) + "," +
                    "\"Version\":\"" + fileVersion.FileMajorPart.ToString() + "." + fileVersion.FileMinorPart.ToString() + "." + fileVersion.FileBuildPart.ToString() + "." + fileVersion.FilePrivatePart.ToString() + "\"," +
                    "\"Date\":\"" + item.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo) + "\"," +
                    "\"Size\":\"" + item.Length + "\"," +
                    "\"MD5\":\"" + Encryption.GetFileMD5(item.FullName) + "\"" +
                    "}," ;
            }

            return fileListStr;
        }

        /// <summary>
        /// Config is pointed at path first, since both branches save through it. A missing file is
        /// created with config wrapped in a Evraro root; an existing one is rewritten only when
        /// the root's inner XML differs from config, so an unchanged list causes no write.
        /// </summary>
        public static void UpdateXml(string path, string config)
        {
            Config.XmlPath = path;

            if (!File.Exists(path))
            {
                Config.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Evraro>" + config + "</Evraro>");
                Config.Save();
                SysLog.WriteLog("UpdateXml", "Create fileList(localFileList) success.");
            }
            else
            {
                if (Config.GetNode("Evraro").InnerXml != config)
                {
                    Config.GetNode("Evraro").InnerXml = config;
                    Config.Save();
                }
            }
        }

        /// <summary>
        /// Returns the entries of the longer list that are missing from the shorter one, scanning
        /// lackFiles when the counts are equal. Entries found only in the shorter list are not
        /// reported: lackFiles a,b,c and dirFiles a,d give b,c, and d is dropped. Each Contains is
        /// a linear search, so the cost grows with the product of both counts.
        /// </summary>
        public static List<string> GetDiffFiles(List<string> lackFiles, List<string> dirFiles)
        {
            List<string> diffFiles = new List<string>();

            if (lackFiles.Count >= dirFiles.Count)
            {
                foreach (var item in lackFiles)
                {
                    if (!dirFiles.Contains(item))
                    {
                        diffFiles.Add(item);
                    }
                }
            }
            else
            {
                foreach (var item in dirFiles)
                {
                    if (!lackFiles.Contains(item))
                    {
                        diffFiles.Add(item);
                    }
                }
            }

            return diffFiles;
        }

        /// <summary>
        /// Loads the saved list from path\fileList.xml, scans path itself through GetFileListJson
        /// and appends names to diffFiles. The list is appended to, not cleared, so true is
        /// returned whenever diffFiles ends non-empty, including entries the caller put there. A
        /// failed XML load is only logged and leaves the saved side empty or partial.
        /// </summary>
        public static bool IsLackFile(ref List<string> diffFiles, string path)
        {
            bool result = false;

            FileItem tempFileItem = new FileItem();
            List<FileItem> newFileItems = new List<FileItem>();

            FileItem oldFileItem = new FileItem();
            List<FileItem> oldFileItems = new List<FileItem>();

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(path + "\\fileList.xml");
                XmlNode xmlNodeRoot = xmlDocument.SelectSingleNode("Evraro");
                XmlNodeList xmlNodeList = xmlNodeRoot.ChildNodes;

                // Every child of the Evraro root is read as a file entry; a child lacking one of
                // the five attributes throws, and the catch ends the loop.
                foreach (XmlNode xmlNodeFile in xmlNodeList)
                {
                    tempFileItem.Name = xmlNodeFile.Attributes["Key"].Value;
                    tempFileItem.Version = xmlNodeFile.Attributes["Version"].Value;
                    tempFileItem.Date = Convert.ToDateTime(xmlNodeFile.Attributes["Date"].Value);
                    tempFileItem.Size = Convert.ToDouble(xmlNodeFile.Attributes["Size"].Value);
                    tempFileItem.Md5 = xmlNodeFile.Attributes["MD5"].Value;
                    newFileItems.Add(tempFileItem);
                }
            }
            catch (Exception e)
            {
                SysLog.WriteLog("GetFilesFromXml", "Failed, Error:" + e.ToString());
            }

            DirectoryInfo dir = new DirectoryInfo(path);
            string strFileDir = GetFileListJson(dir, dir.FullName);//遍历指定目录下的所有文件信息
            // With no files under path the string holds no comma and the array stays empty.
            string strTemp = strFileDir.Substring(0, Math.Max(0, strFileDir.LastIndexOf(',')));
            strFileDir = "{\"File\":[" + strTemp + "]}";//字符串拼接，构成简单数据的json结构文件
            JObject jObject = JObject.Parse(strFileDir);
            
            // The parsed object has the single property File, so the outer loop runs once and the
            // inner loop walks the array.
            foreach (var jp in jObject) //遍历json对象
            {
                foreach (var item in jp.Value)
                {
                    oldFileItem.Name = item["Key"].ToString();
                    oldFileItem.Version = item["Version"].ToString();
                    oldFileItem.Date = Convert.ToDateTime(item["Date"]);
                    oldFileItem.Size = Convert.ToDouble(item["Size"]);
                    oldFileItem.Md5 = item["MD5"].ToString();
                    oldFileItems.Add(oldFileItem);
                }
            }

            //对比源文件项及版本项

            foreach (FileItem newItem in newFileItems)
            {
                // A saved entry is reported once, when no scanned entry of its name has the same
                // date, MD5 and version.
                if (!oldFileItems.Exists(OldItem => newItem.Name == OldItem.Name && newItem.Date == OldItem.Date && newItem.Md5 == OldItem.Md5 && newItem.Version == OldItem.Version))
                {
                    diffFiles.Add(newItem.Name);
                }
            }
            
            if (diffFiles.Count > 0)
            {
                result = true;
            }

            SysLog.WriteLog("IsLackFile", "FileDeal.IsLackFile end, result is " + result);
            return result;
        }
        
        /// <summary>
        /// Returns only the Key attribute of each Evraro/File node in path\fileList.xml; a
        /// missing or unreadable file is logged and yields an empty list, not null.
        /// </summary>
        public static List<string> GetFilesFromXml(string path)
        {
            List<string> filesList = new List<string>();
            XmlDocument xmlDocument;


            try
            {
                xmlDocument = new XmlDocument();
                xmlDocument.Load(path + "\\fileList.xml");
            }
            catch (Exception e)
            {
                SysLog.WriteLog("GetFilesFromXml", "Failed, Error:" + e.Message);
                return filesList;
            }

            XmlNodeList xmlNodeList = xmlDocument.SelectNodes("Evraro/File");

            foreach (XmlNode item in xmlNodeList)
            {
                filesList.Add(item.Attributes["Key"].Value);
            }

            return filesList;
        }

        /// <summary>
        /// Lists paths relative to path, subfolders first. A failure at any depth yields null: a
        /// null from a subfolder makes AddRange throw ArgumentNullException, which is caught here,
        /// so callers get either a complete list or null. Each recursion level writes its own log
        /// line.
        /// </summary>
        public static List<string> GetFilesFromDir(DirectoryInfo dirInfo, string path)
        {
            List<string> filesList = new List<string>();

            try
            {
                DirectoryInfo[] dirArr = dirInfo.GetDirectories();

                foreach (DirectoryInfo item in dirArr)
                {
                    filesList.AddRange(GetFilesFromDir(item, path));
                }

                FileInfo[] fileArr = dirInfo.GetFiles();

                foreach (FileInfo item in fileArr)
                {
                    filesList.Add(item.FullName.Replace(path + Path.DirectorySeparatorChar, ""));
                }
            }
            catch (Exception e)
            {
                SysLog.WriteLog("GetFilesFromDir", "Failed, Error:" + e.ToString());
                return null;
            }

            SysLog.WriteLog("GetFilesFromDir", "End, file count is " + filesList.Count);

            return filesList;
        }

        /// <summary>
        /// Like GetFilesFromDir but maps each relative path to its length in bytes. A failed
        /// subfolder is skipped and the rest kept, so a partial map can be returned, and only a
        /// failure at this level returns null. Subfolder keys carry their folder prefix, so they
        /// cannot clash with this folder's own files in the Add below.
        /// </summary>
        public static Dictionary<string, long> GetFilesLengthFromDir(DirectoryInfo dirInfo, string path)
        {
            Dictionary<string, long> filesList = new Dictionary<string, long>();

            try
            {
                DirectoryInfo[] dirArr = dirInfo.GetDirectories();

                foreach (DirectoryInfo item in dirArr)
                {
                    Dictionary<string, long> subFiles = GetFilesLengthFromDir(item, path);
                    if (subFiles != null)
                    {
                        foreach (KeyValuePair<string, long> subFile in subFiles)
                            filesList[subFile.Key] = subFile.Value;
                    }
                }

                FileInfo[] fileArr = dirInfo.GetFiles();

                foreach (FileInfo item in fileArr)
                {
                    filesList.Add(item.FullName.Replace(path + Path.DirectorySeparatorChar, ""), item.Length);
                }
            }
            catch (Exception e)
            {
                SysLog.WriteLog("GetFilesFromDir", "Failed, Error:" + e.ToString());
                return null;
            }

            SysLog.WriteLog("GetFilesFromDir", "End, file count is " + filesList.Count);

            return filesList;
        }

        /// <summary>
        /// Matches on the bare file name in every folder under dirInfo, so one entry removes every
        /// file of that name at any depth, and entries holding a backslash never match. Folders are
        /// left in place, and IO errors reach the caller.
        /// </summary>
        public static void DeleteFileList(DirectoryInfo dirInfo, List<string> deleteFiles)
        {
            DirectoryInfo[] dirArr = dirInfo.GetDirectories();

            foreach (DirectoryInfo item in dirArr)
            {
                DeleteFileList(item, deleteFiles);
            }

            FileInfo[] fileArr = dirInfo.GetFiles();

            foreach (FileInfo item in fileArr)
            {
                if (deleteFiles.Contains(item.Name))
                    item.Delete();
            }
        }
        
        /// <summary>
        /// Seeds item.FileInfos with every relative path under path mapped to an empty array, then
        /// fills entries with compressed bytes while recursing with the same item. Because the
        /// dictionary is no longer empty during the recursive calls, seeding happens only on the
        /// first call. A null item gives a new empty dictionary.
        /// </summary>
        public static Dictionary<string, byte[]> FindFiles(DirectoryInfo rootDir, string path, ref ProVerItem item)
        {
            if (item == null)
                return new Dictionary<string, byte[]>();

            if (item.FileInfos.Count <= 0)
            {
                foreach (string f in GetFilesFromDir(rootDir, path))
                    item.FileInfos.Add(f, new byte[0]);
            }

            foreach (FileInfo fi in rootDir.GetFiles())
            {
                // The lookup and the store both use the path relative to path.
                string key = fi.FullName.Replace(path + Path.DirectorySeparatorChar, "");
                if (item.FileInfos.ContainsKey(key))
                {
                    byte[] data = GetBinary(fi.FullName);
                    // GetBinary returns an empty array for a missing, unreadable or empty file,
                    // and such entries keep their empty placeholder.
                    if (data.Length == 0)
                    {
                        continue;
                    }
                    item.FileInfos[key] = Encryption.ZipCompress(data);
                }
            }

            foreach (DirectoryInfo subDir in rootDir.GetDirectories())
            {
               FindFiles(subDir, path, ref item);
            }

            return item.FileInfos;
        }

        /// <summary>
        /// Seeds item.FileListInfos as FindFiles does, but compresses every file directly in
        /// rootDir, with no name filter and no recursion, so entries from subfolders keep their
        /// empty placeholders. A null listing returns the dictionary unchanged, and the folder is
        /// listed a second time for seeding.
        /// </summary>
        public static Dictionary<string, byte[]> FindFileList(DirectoryInfo rootDir, string path, ref ProVerItem item)
        {
            if (GetFilesFromDir(rootDir, path) == null)
                return item.FileListInfos;

            if (item.FileListInfos.Count <= 0)
            {
                foreach (string f in GetFilesFromDir(rootDir, path))
                    item.FileListInfos.Add(f, new byte[0]);
            }

            foreach (FileInfo fi in rootDir.GetFiles())
            {
                byte[] data = GetBinary(fi.FullName); 

                if (data.Length == 0)
                {
                    continue;
                }
                item.FileListInfos[fi.FullName.Replace(path + Path.DirectorySeparatorChar, "")] = Encryption.ZipCompress(data);
            }
            
            return item.FileListInfos;
        }

        /// <summary>
        /// Only seeds item.FileInfos with an empty array for every relative path and reads no file
        /// contents; an already filled dictionary is returned as it is.
        /// </summary>
        public static Dictionary<string, byte[]> GetFiles(DirectoryInfo rootDir, string path, ref ProVerItem item)
        {
            if (item == null)
                return new Dictionary<string, byte[]>();

            if (item.FileInfos.Count <= 0)
            {
                foreach (string f in GetFilesFromDir(rootDir, path))
                    item.FileInfos.Add(f, new byte[0]);
            }
            
            return item.FileInfos;
        }

        /// <summary>
        /// Returns an empty array both for a missing file and for any read failure, so callers
        /// cannot tell either apart from an empty file.
        /// </summary>
        internal static byte[] GetBinary(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    FileStream fs = File.OpenRead(filename);
                    byte[] data = ConvertStreamToByteBuffer(fs);
                    fs.Dispose();

                    return data;
                }
                catch
                {
                    return new byte[0];
                }
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Copies one byte at a time until ReadByte returns -1, holding the whole stream in memory.
        /// </summary>
        private static byte[] ConvertStreamToByteBuffer(Stream theStream)
        {
            int b;
            MemoryStream tempStream = new MemoryStream();
            while ((b = theStream.ReadByte()) != -1)
            {
                tempStream.WriteByte((byte)b);
            }
            return tempStream.ToArray();
        }
        
        /// <summary>
        /// Moves rather than copies. Each file is copied with overwrite and its source is deleted,
        /// then the emptied source folder is removed, which succeeds only once all its entries are
        /// gone. With writeTiem true, each moved file gets the current time as its last write time.
        /// The first exception is logged and ends this level, leaving the rest of the source in
        /// place, and the End line is logged either way.
        /// </summary>
        public static void CopyDir(string srcPath, string aimPath,bool writeTiem)
        {               
            SysLog.WriteLog("CopyDir", $"Start, from {srcPath} to {aimPath}");

            try
            {
                // A trailing separator is added so that names can be appended directly; an empty
                // aimPath throws here and is caught.
                if (aimPath[aimPath.Length - 1] != Path.DirectorySeparatorChar)
                    aimPath += Path.DirectorySeparatorChar;

                if (!Directory.Exists(aimPath))
                    Directory.CreateDirectory(aimPath);

                string[] fileList = Directory.GetFileSystemEntries(srcPath);

                foreach (string file in fileList)
                {
                    if (Directory.Exists(file))
                    {
                        CopyDir(file, aimPath + Path.GetFileName(file),writeTiem);
                    }
                    else
                    {
                        string aimFilePath = aimPath + Path.GetFileName(file);
                        File.Copy(file, aimFilePath, true);
                        File.Delete(file);
                        if (writeTiem) new FileInfo(aimFilePath).LastWriteTime = DateTime.Now;
                    }
                }

                Directory.Delete(srcPath);         
            }
            catch (Exception e)
            {
                SysLog.WriteLog("CopyDir", "Failed, Error:" + e.Message);
            }

            SysLog.WriteLog("CopyDir", "End.");
        }

        /// <summary>
        /// Appends a copy line and then a del line for each file, so the script removes a staged
        /// file only after its copy line. Destination subfolders are created now, while the script
        /// is built, because the copy command does not create folders. For D:\Stage\bin\a.dll with
        /// srcPath D:\Stage, the target is desPath\bin\a.dll. Errors are logged, and the lines
        /// gathered so far stay in commandList.
        /// </summary>
        public static void CreateBat(string srcPath, string desPath, ref string commandList)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(srcPath);

                foreach (FileInfo item in dirInfo.GetFiles())
                {
                    commandList += string.Format("copy \"{0}\" \"{1}\"", item.FullName, desPath + "\\" + item.Name) + Environment.NewLine;
                    commandList += string.Format("del \"{0}\"", item.FullName) + Environment.NewLine;
                }

                foreach (DirectoryInfo item in dirInfo.GetDirectories())
                {
                    string desSubPath = desPath + "\\" + item.FullName.Replace(srcPath + Path.DirectorySeparatorChar, "");
                    
                    if (!Directory.Exists(desSubPath))
                        Directory.CreateDirectory(desSubPath);

                    CreateBat(item.FullName, desSubPath, ref commandList);
                }
            }
            catch (Exception e)
            {
                SysLog.WriteLog("CreateBat", "Failed, Error:" + e.Message);
            }    
        }

        /// <summary>
        /// desPath is treated as a file path. Its folder is the copy target, and after the copy
        /// lines the script runs desPath itself with the createLnk argument, between strBefore and
        /// strAfter. command.bat is written only after CreateBat has listed srcPath, so it is not
        /// among the files it copies. Encoding.Default is the system ANSI code page.
        /// </summary>
        public static void UpdateBat(string srcPath, string desPath, string strBefore, string strAfter)
        {
            // File.Exists is false for a folder, so CreateDirectory runs every time; it does
            // nothing when the folder already exists.
            if (!File.Exists(srcPath))
                Directory.CreateDirectory(srcPath);

            string commandStr = "";

            CreateBat(srcPath, desPath.Substring(0, desPath.LastIndexOf('\\')), ref commandStr);

            commandStr = strBefore + commandStr + Environment.NewLine + "\"" + desPath + "\" createLnk " + Environment.NewLine + strAfter;
                         
            File.WriteAllBytes(srcPath + "\\command.bat", Encoding.Default.GetBytes(commandStr));
        }

        /// <summary>
        /// Deletes bottom-up because DirectoryInfo.Delete without the recursive flag only removes
        /// an empty folder; a missing path returns silently.
        /// </summary>
        public static void DeleteDir(string path)
        {
            if (!Directory.Exists(path))
                return;

            DirectoryInfo dirInfo = new DirectoryInfo(path);

            foreach (DirectoryInfo dir in dirInfo.GetDirectories())
                DeleteDir(dir.FullName);

            foreach (FileInfo fi in dirInfo.GetFiles())
            {
                fi.Delete();
            }
            dirInfo.Delete();
        }
        
        #region 文件加密

        /// <summary>
        /// Shared source of the random IV and salt bytes for EncryptFile.
        /// </summary>
        static RandomNumberGenerator rand = new RNGCryptoServiceProvider();

        /// <summary>
        /// Compares lengths first, then each element, returning at the first difference.
        /// </summary>
        private static bool CheckByteArrays(byte[] b1, byte[] b2)
        {
            if (b1.Length == b2.Length)
            {
                for (int i = 0; i < b1.Length; i++)
                {
                    if (b1[i] != b2[i])
                        return false;
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Derives a 32-byte key from password and salt with 1000 iterations, so the same password
        /// and salt always give the same key, which is why the salt is stored in the encrypted
        /// file. Rijndael's default 128-bit block matches the 16-byte IV that callers set.
        /// </summary>
        private static SymmetricAlgorithm CreateRijndael(string password, byte[] salt)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, salt, "SHA256", 1000);
            
            SymmetricAlgorithm sma = Rijndael.Create();
            sma.KeySize = 256;
            sma.Key = pdb.GetBytes(32);
            sma.Padding = PaddingMode.PKCS7;
            return sma;
        }
        /// <summary>
        /// Fills count bytes from the shared generator.
        /// </summary>
        private static byte[] GenerateRandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            rand.GetBytes(bytes);
            return bytes;
        }
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="inFile">原文件</param>
        /// <param name="outFile">密文文件</param>
        /// <param name="password">密码</param>
        public static void EncryptFile(string inFile, string outFile, string password)
        {
            // Output layout: 16 bytes of IV and 16 bytes of salt in plain form, then encrypted
            // data holding an 8-byte length, the 8-byte FC_TAG, the file data and a 32-byte
            // SHA-256 of that data, padded with PKCS7. For a 100000-byte file the encrypted part
            // is 8+8+100000+32 = 100048 bytes. That is already a multiple of 16, so padding adds a
            // full block, giving 100064 and a 100096-byte file.
            using (FileStream fsIn = File.OpenRead(inFile))
            {
                using (FileStream fsOut = File.Create(outFile))
                {

                    long totalSize = fsIn.Length;
                    byte[] buffer = new byte[BUFFER_SIZE];
                    int readBytes = -1;
                    //加密文件  先写IV
                    byte[] ivBytes = GenerateRandomBytes(16);
                    byte[] saltBytes = GenerateRandomBytes(16);
                    SymmetricAlgorithm sma = CreateRijndael(password, saltBytes);
                    sma.IV = ivBytes;
                    //写入IV
                    fsOut.Write(ivBytes, 0, ivBytes.Length);
                    //写入Salt
                    fsOut.Write(saltBytes, 0, saltBytes.Length);

                    // The hash goes through a CryptoStream into Stream.Null that gets the same
                    // buffers as the cipher, so the plaintext is hashed without being stored.
                    HashAlgorithm hasher = SHA256.Create();
                    using (CryptoStream cout = new CryptoStream(fsOut, sma.CreateEncryptor(), CryptoStreamMode.Write))
                    {

                        using (CryptoStream chash = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write))
                        {
                            //writer totalSize and tag
                            BinaryWriter bw = new BinaryWriter(cout);
                            bw.Write(totalSize);
                            bw.Write(FC_TAG);

                            while ((readBytes = fsIn.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                cout.Write(buffer, 0, readBytes);
                                chash.Write(buffer, 0, readBytes);
                            }
                            // chash is closed before hasher.Hash is read, because the hash is
                            // final only once that stream completes the transform.
                            chash.Flush();
                            chash.Close();

                            //write HashCode
                            byte[] hashBytes = hasher.Hash;
                            cout.Write(hashBytes, 0, hashBytes.Length);
                            // Closing cout writes the last padded block; the using blocks then
                            // close fsOut.
                            cout.Flush();
                            cout.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="inFile">密文文件</param>
        /// <param name="outFile">原文件</param>
        /// <param name="password">密码</param>
        public static void DecryptFile(string inFile, string outFile, string password)
        {
            // Reads the layout EncryptFile writes and checks it three ways: the marker after the
            // length, the SHA-256 after the data, and the number of bytes read against the stored
            // length. Each failed check throws CryptoHelpException. The output file is closed
            // before the hash check, so bytes already written stay in outFile when that check
            // fails.
            using (FileStream fsIn = File.OpenRead(inFile))
            {
                using (FileStream fsOut = File.Create(outFile))
                {
                    byte[] buffer = new byte[BUFFER_SIZE];
                    int readBytes = -1;
                    int totalRead = 0;

                    //将加密时写入的IV读出
                    byte[] ivBytes = new byte[16];
                    fsIn.Read(ivBytes, 0, 16);
                    //读取Salt
                    byte[] saltBytes = new byte[16];
                    fsIn.Read(saltBytes, 0, 16);

                    SymmetricAlgorithm sma = CreateRijndael(password, saltBytes);
                    sma.IV = ivBytes;
                    long totalSize = -1;

                    HashAlgorithm hasher = SHA256.Create();
                    using (CryptoStream cin = new CryptoStream(fsIn, sma.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        using (CryptoStream chash = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write))
                        {
                            //read totalSize and tag
                            BinaryReader br = new BinaryReader(cin);
                            // The length is read from inside the cipher stream, so it is only
                            // meaningful with the right password; the tag check right after it
                            // throws before any data is written.
                            totalSize = br.ReadInt64();
                            ulong tag = br.ReadUInt64();
                            if (FC_TAG != tag)
                                throw new CryptoHelpException("文件被破坏");

                            // Reads the stored length as full chunks plus a remainder: a length of
                            // 300000 gives two 131072-byte reads and a final 37856-byte read.
                            long numReads = totalSize / BUFFER_SIZE;

                            long slack = totalSize % BUFFER_SIZE;

                            for (int i = 0; i < numReads; ++i)
                            {
                                readBytes = cin.Read(buffer, 0, buffer.Length);
                                fsOut.Write(buffer, 0, readBytes);
                                chash.Write(buffer, 0, readBytes);
                                totalRead += readBytes;
                            }

                            if (slack > 0)
                            {
                                readBytes = cin.Read(buffer, 0, (int)slack);
                                fsOut.Write(buffer, 0, readBytes);
                                chash.Write(buffer, 0, readBytes);
                                totalRead += readBytes;
                            }

                            chash.Flush();
                            chash.Close();
                            fsOut.Flush();
                            fsOut.Close();

                            // The hash is final because chash was closed above. The next 32 bytes
                            // of the stream are the stored hash, and a short read or any
                            // difference throws.
                            byte[] hashCode = hasher.Hash;
                            byte[] hashCodeTest = new byte[hasher.HashSize / 8];
                            //将写入的HashCode取出
                            readBytes = cin.Read(hashCodeTest, 0, hashCodeTest.Length);
                            if (hashCodeTest.Length != readBytes || !CheckByteArrays(hashCodeTest, hashCode))
                                throw new CryptoHelpException("文件被破坏");
                        }
                    }
                    // totalRead adds up the bytes each read actually returned, so a stream that
                    // ends early shows up here as a size mismatch.
                    if (totalRead != totalSize)
                        throw new CryptoHelpException("文件大小不匹配");
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Thrown by DecryptFile for a wrong marker, a hash mismatch or a size mismatch; it carries
    /// only the message.
    /// </summary>
    public class CryptoHelpException : System.ApplicationException
    {
        public CryptoHelpException(string msg) : base(msg) { }
    }
}
