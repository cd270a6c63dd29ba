/*
 * Moves framed messages and file contents between sockets and disk. FileObj serializes a file's
 * path, name, declared length and a length-prefixed byte block through a StreamManage, and Read
 * takes fields in the same order Write emits them. ReceiveManage buffers raw socket chunks from a
 * SocketClient, splits them into frames carrying a length and a message id, reports how much of
 * the current frame has arrived, and raises MsgReceive for each complete frame. FileWriter opens a
 * target file under a save directory, refusing names that resolve outside it, and appends chunks
 * until the expected total is reached, then closes the file and raises OnReceivedFile.
 */
using System;
using System.IO;
using TALVANEX.Entity;
using TALVANEX.IO;

namespace TALVANEX.Net
{
    /// <summary>
    /// 文件对象
    /// </summary>
    public class FileObj : IMsgEntity, IDataEntity
    {
        /// <summary>
        /// 群组ID
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        ///文件的域路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        /// 文件数据
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 文件对象
        /// </summary>

        public FileObj()
        {
            // An ID of -1 and empty strings and data give a default object that Write can
            // serialize without null checks.
            ID = -1;
            Path = "";
            Name = "";
            Data = new byte[0];
        }

        /// <summary>
        /// 从流中读取
        /// </summary>
        /// <param name="manage">字节流管理器</param>
        public void Read(StreamManage manage)
        {
            bool error = false;
            // Fields are read in exactly the order Write emits them; changing one side without the
            // other misaligns every later field.
            Path = manage.ReadString();
            Name = manage.ReadString();
            Length = manage.ReadInt64(ref error);
            int len = manage.ReadInt32(ref error);
            // The block length comes from the stream itself, so Data may hold a different number
            // of bytes than the Length property states.
            Data = manage.Read(len);
        }

        /// <summary>
        /// 写入流
        /// </summary>
        /// <param name="manage">字节流管理器</param>
        public void Write(StreamManage manage)
        {
            manage.WriteString(Path);
            manage.WriteString(Name);
            manage.WriteInt64(Length);
            // Data is prefixed with its own byte count so Read knows how many bytes to take;
            // Length is carried separately as the declared file size.
            manage.WriteInt32(Data.Length);
            manage.Write(Data);
        }
    }

    /// <summary>
    /// 接收管理对象
    /// </summary>
    public class ReceiveManage
    {
        /// <summary>
        /// 字节流管理器
        /// </summary>
        StreamManage StreamManage;

        /// <summary>
        /// 接收数据时
        /// </summary>
        public event ReceiveDataHandler OnReceive;

        /// <summary>
        /// 接收管理对象
        /// </summary>
        public ReceiveManage(SocketClient client)
        {
            StreamManage = new StreamManage();
            // Every chunk the client receives goes through client_Receive, which appends it to the
            // one shared buffer.
            client.Receive += new SocketReceiveEventHandler(client_Receive);
        }

        /// <summary>
        /// 接收服务器数据处理
        /// </summary>
        /// <param name="client">Client对象</param>
        /// <param name="data">接收到的数据</param>
        void client_Receive(SocketClient client, byte[] data)
        {
            // Locking on the client keeps two receive callbacks for the same client from
            // interleaving writes and reads on the shared buffer.
            lock (client)
            {
                StreamManage.Write(data);

                while (true)
                {
                    // Fewer than 8 buffered bytes cannot hold the length and id headers, so the
                    // rest waits for the next chunk.
                    if (StreamManage.Available < 8) return;

                    bool error = false;
                    int off = 0;
                    int len = StreamManage.ReadHeadInt32(ref error, ref off);


                    // The share of this frame that has arrived, in percent.
                    if (OnReceive != null)
                        OnReceive(StreamManage.Available >= len ? 100 : (int)(StreamManage.Available * 100L / len));

                    // For example, with len 2000 and 500 bytes available, the percentage is 500 *
                    // 100 / 2000 = 25 and the frame waits for more data.
                    if (StreamManage.Available >= len)
                    {
                        int id = StreamManage.ReadHeadInt32(ref error, ref off);
                        // The payload size is len minus the header bytes already counted in off.
                        byte[] dat = StreamManage.Read(len - off);
                        OnMsgReceive(client, id, dat);

                        // When the buffer is fully consumed it is reset; otherwise the loop parses
                        // the next frame from the remaining bytes.
                        if (StreamManage.Available == 0)
                        {
                            StreamManage.Clear();
                            return;
                        }
                    }
                    else
                    {
                        // Stepping back 4 bytes returns to the start of the length field before
                        // RemoveRead, so the next call reads this frame's header again.
                        StreamManage.Position -= 4;
                        StreamManage.RemoveRead();
                        return;
                    }

                }
            }
        }

        /// <summary>
        /// 接收到消息时
        /// </summary>
        public event MsgReceiveEventHandler MsgReceive;

        /// <summary>
        /// 接收到数据时
        /// </summary>
        /// <param name="client">Client对象</param>
        /// <param name="id">消息ID</param>
        /// <param name="data">数据</param>
        void OnMsgReceive(SocketClient client, int id, byte[] data)
        {
            if (MsgReceive == null) return;
            MsgReceive(client, id, data);
        }
    }

    /// <summary>
    /// 文件写入管理
    /// </summary>
    public class FileWriter
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Running count of bytes written, compared with the caller's total in Write.
        /// </summary>
        long receiveLength = 0;

        FileStream fs;

        /// <summary>
        /// 文件写入
        /// </summary>
        public event ReceiveFileHandle OnReceivedFile;

        /// <summary>
        /// 文件写入管理
        /// </summary>
        /// <param name="name">名</param>
        /// <param name="path">路径</param>
        public FileWriter(string name, string path)
        {
            this.Name = name;
            this.Path = path;

            // An empty path saves relative to the current directory.
            string savepath = String.IsNullOrEmpty(path) ? "." + System.IO.Path.DirectorySeparatorChar : path;

            if (!Directory.Exists(savepath)) Directory.CreateDirectory(savepath);

            try
            {
                // Building the full path and checking it before opening stops names such as ones
                // containing parent-directory segments from writing outside the save directory.
                if (!IsInFolder(savepath, savepath + name))
                    throw new IOException(string.Format("文件路径超出保存目录:{0}", name));
                // Subdirectories are created only when a backslash appears after the first
                // character of the name.
                if (name.IndexOf("\\") > 0) CreateCatalog(savepath, name);
                // FileMode.Create replaces any existing file with the same name.
                fs = new FileStream(savepath + name, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, leaving fs null so Write ends the
                // transfer at once.
                Evraro.Tools.SysLog.WriteLog("FileWriter error", ex.ToString());
            }
        }

        /// <summary>
        /// 判断文件是否位于指定目录内
        /// </summary>
        /// <param name="folder">目录</param>
        /// <param name="file">文件路径</param>
        /// <returns>True表示位于目录内</returns>
        bool IsInFolder(string folder, string file)
        {
            string root = System.IO.Path.GetFullPath(folder);
            // Appending a separator makes the prefix test match whole directory names, so a root
            // like "data" does not accept "database".
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(file);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 创建文件目录
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="catalog">目录</param>
        void CreateCatalog(string path, string catalog)
        {
            // For "a\b\c.txt" the loop creates path\a and then path\a\b, skipping the last
            // segment, which is the file name.
            string[] c = catalog.Split(new char[] { '\\' });
            for (int i = 0; i < c.Length - 1; i++)
            {
                path = path + "\\" + c[i];
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="totalLen">全长</param>
        /// <returns>True表示结束</returns>
        public bool Write(byte[] data, long totalLen)
        {
            // A file that could not be opened was logged by the constructor; its transfer ends.
            if (fs == null) return true;
            fs.Write(data, 0, data.Length);
            receiveLength += data.Length;

            // Reaching or passing totalLen ends the transfer; the stream is closed before the
            // completion event so the file is complete when handlers run.
            if (receiveLength >= totalLen)
            {
                fs.Close();

                if (OnReceivedFile != null) OnReceivedFile(Path, Name);
                return true;
            }
            else return false;
        }
    }
}
