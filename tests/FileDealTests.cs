/*
 * Exercises FileDeal's update tooling on a fresh temp tree per test: a.txt "alpha" and sub/b.txt
 * "beta!", both 5 bytes, deleted again in Dispose. It covers host name lookup and file lists whose
 * elements are keyed by root-relative paths with forward slashes. It checks that the list is saved
 * through Config only when it changed and that changed files are found. It also covers packing
 * GZip contents into ProVerItem, moving and deleting folders, writing a copy batch, and password
 * encryption of files with an integrity check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Evraro.ProjectManage;
using Evraro.Tools;
using Evraro.Updater;
using Xunit;

namespace Tests
{
    public class FileDealTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random root and
        /// constructor-built tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public FileDealTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "beta!");
        }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Reverses Encryption.ZipCompress so packed entries can be compared with the original
        /// text.
        /// </summary>
        static string Unzip(byte[] data)
        {
            using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip))
                return reader.ReadToEnd();
        }

        [Fact]
        public void DomainToIp()
        {
            // The name is replaced in place through ref: localhost becomes 127.0.0.1. An
            // unresolvable name returns false and still alters the value.
            string name = "localhost";
            Assert.True(FileDeal.DomainToIp(ref name));
            Assert.Equal("127.0.0.1", name);
            name = "no-such-host.invalid";
            Assert.False(FileDeal.DomainToIp(ref name));
            Assert.NotEqual("no-such-host.invalid", name);
        }

        [Fact]
        public void FileListsKeyFilesRelativeToTheRoot()
        {
            string fileList = FileDeal.GetFileList(new DirectoryInfo(root), root);
            var list = new XmlDocument();
            // GetFileList returns sibling elements with no root element, so they are wrapped in
            // <r> before parsing.
            list.LoadXml("<r>" + fileList + "</r>");
            var files = list.DocumentElement.ChildNodes.Cast<XmlElement>().ToDictionary(e => e.GetAttribute("Key"));
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, files.Keys.OrderBy(k => k));
            Assert.Equal("5", files["sub/b.txt"].GetAttribute("Size"));
            Assert.Equal(Encryption.GetFileMD5(Path.Combine(root, "sub", "b.txt")), files["sub/b.txt"].GetAttribute("MD5"));
            Assert.Equal("0.0.0.0", files["a.txt"].GetAttribute("Version"));
            Assert.Contains("\"Key\":\"sub/b.txt\"", FileDeal.GetFileListJson(new DirectoryInfo(root), root));

            // UpdateXml writes fileList.xml in root, and GetFilesFromXml reads its keys back; a
            // folder with no list gives an empty result, not an exception.
            FileDeal.UpdateXml(root + "/fileList.xml", fileList);
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, FileDeal.GetFilesFromXml(root).OrderBy(k => k));
            Assert.Empty(FileDeal.GetFilesFromXml(root + "/missing"));
            // A directory scan now includes fileList.xml itself; for a missing folder it returns
            // null, unlike the XML read.
            Assert.Equal(new[] { "a.txt", "fileList.xml", "sub/b.txt" }, FileDeal.GetFilesFromDir(new DirectoryInfo(root), root).OrderBy(k => k));
            var lengths = FileDeal.GetFilesLengthFromDir(new DirectoryInfo(root), root);
            Assert.Equal(5L, lengths["a.txt"]);
            Assert.Equal(5L, lengths["sub/b.txt"]);
            Assert.Null(FileDeal.GetFilesFromDir(new DirectoryInfo(root + "/missing"), root));
        }

        [Fact]
        public void UpdateXmlWritesOnlyAChangedList()
        {
            string path = Path.Combine(root, "fileList.xml");
            string list = FileDeal.GetFileList(new DirectoryInfo(root), root);
            FileDeal.UpdateXml(path, list);
            // After UpdateXml the shared Config document holds the list under the Evraro element.
            Assert.Equal(list, Config.GetNode("Evraro").InnerXml);
            // The old timestamp shows whether the file is rewritten: an identical list leaves it
            // untouched, while adding c.txt below changes the list and forces a save.
            File.SetLastWriteTime(path, new DateTime(2020, 1, 1));
            FileDeal.UpdateXml(path, list);
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(path));

            File.WriteAllText(Path.Combine(root, "c.txt"), "gamma");
            string changed = FileDeal.GetFileList(new DirectoryInfo(root), root);
            FileDeal.UpdateXml(path, changed);
            Assert.NotEqual(new DateTime(2020, 1, 1), File.GetLastWriteTime(path));
            var saved = new XmlDocument();
            saved.Load(path);
            Assert.Equal(changed, saved.SelectSingleNode("Evraro").InnerXml);
        }

        [Fact]
        public void IsLackFileReportsEachChangedFileOnce()
        {
            File.WriteAllText(Path.Combine(root, "c.txt"), "gamma");
            FileDeal.UpdateXml(root + "/fileList.xml", FileDeal.GetFileList(new DirectoryInfo(root), root));
            var diff = new List<string>();
            // Right after saving, disk and list agree, so the result is false and nothing is
            // added.
            Assert.False(FileDeal.IsLackFile(ref diff, root));
            Assert.Empty(diff);

            // "GAMMA" and "BETA!" keep the 5-byte sizes, so only the MD5 differs; both files must
            // still be reported, each once.
            File.WriteAllText(Path.Combine(root, "c.txt"), "GAMMA");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "BETA!");
            Assert.True(FileDeal.IsLackFile(ref diff, root));
            Assert.Equal(new[] { "c.txt", "sub/b.txt" }, diff.OrderBy(k => k));

            Assert.Equal(new[] { "b", "c" }, FileDeal.GetDiffFiles(new List<string> { "a", "b", "c" }, new List<string> { "a", "d" }));
            Assert.Equal(new[] { "d" }, FileDeal.GetDiffFiles(new List<string> { "a" }, new List<string> { "a", "d" }));
        }

        [Fact]
        public void PackingFillsProVerItems()
        {
            var item = new ProVerItem();
            // FindFiles stores each file's GZip bytes in FileInfos under its key relative to root.
            FileDeal.FindFiles(new DirectoryInfo(root), root, ref item);
            Assert.Equal("alpha", Unzip(item.FileInfos["a.txt"]));
            Assert.Equal("beta!", Unzip(item.FileInfos["sub/b.txt"]));

            var list = new ProVerItem();
            // Scanning only sub still keys by the root, giving "sub/b.txt", and fills
            // FileListInfos instead.
            FileDeal.FindFileList(new DirectoryInfo(Path.Combine(root, "sub")), root, ref list);
            Assert.Equal("beta!", Unzip(list.FileListInfos["sub/b.txt"]));

            var seeded = new ProVerItem();
            // GetFiles adds keys with empty arrays, and a second call keeps an existing value
            // rather than replacing it.
            FileDeal.GetFiles(new DirectoryInfo(root), root, ref seeded);
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, seeded.FileInfos.Keys.OrderBy(k => k));
            Assert.All(seeded.FileInfos.Values, Assert.Empty);
            seeded.FileInfos["a.txt"] = new byte[] { 1 };
            FileDeal.GetFiles(new DirectoryInfo(root), root, ref seeded);
            Assert.Equal(new byte[] { 1 }, seeded.FileInfos["a.txt"]);

            // With a null item, FindFiles is expected to return an empty result rather than throw.
            ProVerItem none = null;
            Assert.Empty(FileDeal.FindFiles(new DirectoryInfo(root), root, ref none));
        }

        [Fact]
        public void FileMoves()
        {
            string target = root + "_moved";
            // Passing true makes the copy a move: the source folder is gone, and copied files
            // carry a fresh write time, not the original's.
            FileDeal.CopyDir(root, target, true);
            Assert.False(Directory.Exists(root));
            Assert.Equal("beta!", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.True(DateTime.Now - File.GetLastWriteTime(Path.Combine(target, "a.txt")) < TimeSpan.FromMinutes(1));

            File.WriteAllText(Path.Combine(target, "sub", "a.txt"), "again");
            // Names are matched in every subfolder: both a.txt and sub/a.txt are deleted, and only
            // b.txt remains.
            FileDeal.DeleteFileList(new DirectoryInfo(target), new List<string> { "a.txt" });
            Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(Path.GetFileName));

            FileDeal.DeleteDir(target);
            Assert.False(Directory.Exists(target));
            // A second call on a folder that no longer exists must not throw.
            FileDeal.DeleteDir(target);
        }

        [Fact]
        public void UpdateBatWritesCopyAndDeleteLines()
        {
            string target = root + "_target";
            try
            {
                // The expected command.bat holds the head text, then one copy and del pair per
                // file. Sources use forward slashes and targets backslashes. A blank line and a
                // line running the target exe with createLnk come next, then the tail. The test
                // reads it with Encoding.Default.
                FileDeal.UpdateBat(root, target + @"\app.exe", "@echo off" + Environment.NewLine, "exit");
                string[] lines = File.ReadAllLines(Path.Combine(root, "command.bat"), Encoding.Default);
                Assert.Equal(new[]
                {
                    "@echo off",
                    $"copy \"{root}/a.txt\" \"{target}\\a.txt\"",
                    $"del \"{root}/a.txt\"",
                    $"copy \"{root}/sub/b.txt\" \"{target}\\sub\\b.txt\"",
                    $"del \"{root}/sub/b.txt\"",
                    "",
                    $"\"{target}\\app.exe\" createLnk ",
                    "exit",
                }, lines);
                // UpdateBat also creates the target's subfolders so the copy lines have somewhere
                // to write.
                Assert.True(Directory.Exists(Path.Combine(target, "sub")));
            }
            finally
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
            }
        }

        [Fact]
        public void EncryptedFilesDecryptOnlyWithThePasswordAndIntact()
        {
            // A fixed seed makes the 300000 random bytes the same on every run.
            var content = new byte[300000];
            new Random(2).NextBytes(content);
            string plain = Path.Combine(root, "plain.bin"), secret = Path.Combine(root, "secret.bin"), back = Path.Combine(root, "back.bin");
            File.WriteAllBytes(plain, content);
            File.WriteAllBytes(secret, new byte[400000]); // longer files in the way are replaced whole
            File.WriteAllBytes(back, new byte[400000]);
            FileDeal.EncryptFile(plain, secret, "pass");
            // The output is the plain length plus a fixed 96 bytes, however long the file it
            // replaced was.
            Assert.Equal(300000 + 32 + 64, new FileInfo(secret).Length);
            FileDeal.DecryptFile(secret, back, "pass");
            Assert.Equal(content, File.ReadAllBytes(back));

            // A wrong password fails with some exception, while a single flipped bit in the middle
            // raises CryptoHelpException instead of returning altered data.
            Assert.ThrowsAny<Exception>(() => FileDeal.DecryptFile(secret, Path.Combine(root, "wrong.bin"), "other"));
            byte[] damaged = File.ReadAllBytes(secret);
            damaged[150000] ^= 1;
            File.WriteAllBytes(secret, damaged);
            Assert.Throws<CryptoHelpException>(() => FileDeal.DecryptFile(secret, Path.Combine(root, "damaged.bin"), "pass"));
        }
    }
}
