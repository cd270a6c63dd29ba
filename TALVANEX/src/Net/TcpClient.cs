/*
 * Adds message framing and file transfer on top of SocketClient. Received bytes are appended to
 * StreamManage and cut into length-prefixed frames holding a message ID and body; ID -1 bodies are
 * file chunks handed to a FileWriter per path and name, and other IDs go to Received. SendFile
 * reads a file in chunks of ChunkSize times 1024000 bytes and sends each as a FileObj while the
 * connection is up, reporting percent done through OnProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Evraro.Tools;
using TALVANEX.Entity;
using TALVANEX.IO;

namespace TALVANEX.Net
{
    /// <summary>
    /// 服务端消息接收处理函数
    /// </summary>
    /// <param name="client"></param>
    /// <param name="id"></param>
    /// <param name="manage"></param>
    public delegate void ReceivedHandle(TcpClient client, Int32 id, ReflectReader manage);
    /// <summary>
    /// 接收文件处理函数
    /// </summary>
    /// <param name="path"></param>
    /// <param name="name"></param>
    public delegate void ReceiveFileHandle(String path, String name);
    /// <summary>
    /// 接收进度处理函数
    /// </summary>
    /// <param name="percent"></param>
    public delegate void ReceiveDataHandler(Int32 percent);
    /// <summary>
    /// TCP客户端
    /// </summary>
    public class TcpClient : SocketClient
    {
        /// <summary>
        /// 消息接收处理函数
        /// </summary>
        /// <param name="id"></param>
        /// <param name="manage"></param>
        public delegate void ReceivedHandle(Int32 id, ReflectReader manage);
        /// <summary>
        /// 文件块大小
        /// </summary>
        public int ChunkSize { get; set; }
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="size">文件块大小</param>
        public TcpClient(int size = 1)
        {
            // The frame buffer must exist before any bytes arrive; the client also listens to its
            // own state changes to know whether SendFile may continue.
            StreamManage = new StreamManage();
            ChunkSize = size;
            ConnectChanged += TcpClient_ConnectChanged;
        }
        /// <summary>
        /// True after a Connect change and false after Abnormal; Dispose and Failure leave it as it
        /// was.
        /// </summary>
        private bool isConnecting;
        void TcpClient_ConnectChanged(SocketClient client)
        {
            if (client.State == SocketState.Connect)
                isConnecting = true;
            else if (client.State == SocketState.Abnormal)
                isConnecting = false;
        }
        /// <summary>
        /// 发送文件
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="relativePath"></param>
        public void SendFile(String fullPath, String relativePath)
        {
            // The name is whatever follows the last / or \: "C:\a/b\c.txt" gives "c.txt", and a
            // path with neither is used whole.
            String name = fullPath.Substring(Math.Max(fullPath.LastIndexOf("/"), fullPath.LastIndexOf("\\")) + 1);
            SendFile(fullPath, name, relativePath);
        }
        Object sendFileLock = new Object();
        /// <summary>
        /// 发送文件
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="fileName"></param>
        /// <param name="relativePath"></param>
        public void SendFile(String fullPath, String fileName, String relativePath)
        {
            // One file at a time per client. With the default ChunkSize of 1 the buffer is 1024000
            // bytes.
            lock (sendFileLock)
            {
                Byte[] buff = new Byte[ChunkSize * 1024000];
                // 打开文件，建立FileStream对象fsr
                using (FileStream fsr = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // 获取文件大小
                    long dataLengthToRead = fsr.Length;//获得流的长度
                    FileObj file = new FileObj() { Length = fsr.Length, Name = fileName, Path = relativePath };
                    // An empty file still sends one FileObj carrying its zero length so the
                    // receiver learns of it, and reports 100.
                    if (dataLengthToRead == 0)
                    {
                        Send(file);
                        if (OnProgress != null)
                            ThreadPool.QueueUserWorkItem(o => OnProgress(100));
                    }
                    else
                    {
                        // Stops without error when the connection drops; chunks already sent stay
                        // sent.
                        while (isConnecting && dataLengthToRead > 0)//判断是否读完
                        {
                            Int32 length = fsr.Read(buff, 0, buff.Length);//每次读取缓冲区大小为块在客户端接收，首先判断接收的块大小是否为缓冲区大小，若是则写缓冲区，不是则写剩余数据

                            // A short read, i.e. the last chunk, gets an array of exactly its
                            // length; a full read sends the shared buffer, which is refilled only
                            // after Send has written the frame out.
                            if (length != buff.Length)
                            {
                                Byte[] dataTmp = new Byte[length];
                                Array.Copy(buff, dataTmp, length);
                                file.Data = dataTmp;
                            }
                            else
                                file.Data = buff;

                            Send(file);
                            dataLengthToRead -= length;//剩余字节数
                            // Percent of the file sent: 2500000 bytes in 1024000-byte chunks gives
                            // 40, 81 and 100. It is raised on the thread pool so handlers do not
                            // slow the send loop.
                            Int32 percent = (Int32)((file.Length - dataLengthToRead) * 100 / file.Length);
                            if (OnProgress != null)
                                ThreadPool.QueueUserWorkItem(o => OnProgress(percent));
                        }
                    }
                }
            }

        }
        Object objLock = new Object();
        /// <summary>
        /// 接收数据通知用户程序
        /// </summary>
        /// <param name="data">数据</param>
        protected override void OnReceive(byte[] data)
        {
            // Serializes parsing of the shared buffer. The raw Receive event is raised first, then
            // the bytes join whatever partial frame is still buffered.
            Monitor.Enter(objLock);
            try
            {
                base.OnReceive(data);
                StreamManage.Write(data);
                while (true)
                {
                    // Parsing starts only with at least 8 bytes buffered.
                    if (StreamManage.Available < 8)
                        break;
                    Boolean invalid = false;
                    Int32 hLen = 0;
                    Int32 dataLen = StreamManage.ReadHeadInt32(ref invalid, ref hLen);
                    // An unreadable length drops everything buffered, including any later frames
                    // in it.
                    if (invalid)
                    {
                        StreamManage.Clear();
                        break;
                    }

                    // The length counts the ID header and body. If not all of it has arrived,
                    // Position moves back four bytes to the length and RemoveRead discards earlier
                    // frames, so the next call re-reads this frame with the new bytes appended;
                    // e.g. a length of 14 with 12 bytes available waits.
                    if (StreamManage.Available < dataLen)
                    {
                        StreamManage.Position = StreamManage.Position - 4;
                        StreamManage.RemoveRead();
                        break;
                    }
                    Int32 msgId = StreamManage.ReadHeadInt32(ref invalid, ref hLen);
                    // hLen from the ID read is that header's size, leaving dataLen - hLen bytes of
                    // body.
                    Byte[] body = StreamManage.Read(dataLen - hLen);

                    if (body == null)
                        continue;

                    // 开始处理消息
                    ReflectReader manage = new ReflectReader(body);

                    // Handled here, in arrival order, so that the chunks of a file are written in turn.
                    FileReceive(msgId, manage);

                    // Once every buffered byte is consumed the buffer is reset instead of growing.
                    if (StreamManage.Available == 0)
                    {
                        StreamManage.Clear();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("TcpClient OnReceive Error", ex.ToString());
            }
            finally
            {
                Monitor.Exit(objLock);
            }
        }

        public event ReceivedHandle Received;
        public event ReceiveFileHandle ReceivedFile;
        public event Action<Int32> OnProgress;


        /// <summary>
        /// One writer per file in progress, keyed by path plus name; an entry is removed once its
        /// writer's Write returns true.
        /// </summary>
        Dictionary<String, FileWriter> fileWriterMap = new Dictionary<string, FileWriter>();

        Object fileReceiveLock = new Object();
        private void FileReceive(Int32 msgId, ReflectReader manage)
        {
            lock (fileReceiveLock)
            {
                // -1 marks a file chunk; any other ID is passed to Received synchronously on the
                // receiving thread while this lock is held.
                if (msgId == -1)
                {
                    FileObj file = new FileObj();
                    file.Read(manage);

                    // Chunks naming a rooted path, a .. segment or a name with folders are logged
                    // and dropped before any writer is made.
                    if (!IsRelativeFileLocation(file.Path, file.Name))
                    {
                        SysLog.WriteLog("TcpClient FileReceive Error", "Invalid file location: " + file.Path + file.Name);
                        return;
                    }

                    String key = file.Path + file.Name;

                    SysLog.WriteLog("收到文件", key);

                    if (!fileWriterMap.ContainsKey(key))
                    {
                        fileWriterMap.Add(key, new FileWriter(file.Name, file.Path));
                        // The writer's completion is re-raised as ReceivedFile.
                        fileWriterMap[key].OnReceivedFile += (path, name) =>
                        {
                            if (ReceivedFile != null)
                                ReceivedFile(path, name);
                        };
                    }
                    if (ReceivedLength != null)
                    {
                        // Reports this chunk's byte count on the thread pool.
                        ThreadPool.QueueUserWorkItem(o => ReceivedLength(file.Data.Length));
                    }
                    FileWriter writer = fileWriterMap[key];
                    // Each chunk is written along with the full file length; when Write returns
                    // true the entry is removed, so a later file with the same key starts a new
                    // writer.
                    if (writer.Write(file.Data, file.Length))
                    {
                        fileWriterMap.Remove(key);
                    }
                }
                else
                {
                    if (Received != null)
                        Received(msgId, manage);
                }
            }
        }

        public event Action<Int32> ReceivedLength;

        private static Boolean IsRelativeFileLocation(String path, String name)
        {
            try
            {
                // The name must be a bare file name, so "a.txt" passes while "sub/a.txt", "." and
                // ".." fail. An empty path passes.
                if (String.IsNullOrEmpty(name) || name == "." || name == ".." || Path.GetFileName(name) != name)
                    return false;
                if (String.IsNullOrEmpty(path))
                    return true;
                if (Path.IsPathRooted(path))
                    return false;
                // Any .. segment fails: "docs/sub" passes, "docs/../x" fails. An ArgumentException
                // from the Path methods on bad characters also yields false.
                return !path.Split('/', '\\').Any(part => part == "..");
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

    }

}
