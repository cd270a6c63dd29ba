/*
 * Keeps the TcpClient of every connected peer in a map keyed by its remote address text and
 * re-raises each client's messages, finished files and send progress with that client attached.
 * Clients are added when their state becomes Connect and removed on Abnormal; every map access
 * goes through objLock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TALVANEX.Entity;
using TALVANEX.IO;

namespace TALVANEX.Net
{
    /// <summary>
    /// Server-side forms of the client events, carrying the client they came from.
    /// </summary>
    public delegate void ServerReceiveFileHandle(TcpClient client, String path, String name);
    public delegate void OnProgressHandle(TcpClient client, Int32 percent);
    /// <summary>
    /// 使用Socket异步接收的Tcp服务端程序
    /// </summary>
    public class TcpServer : SocketServer
    {
        public TcpServer()
        {
            clientMap = new Dictionary<string, TcpClient>();
            ConnectChanged += socketServer_ConnectChanged;
        }
        public Int32 ConnectCount
        {
            get
            {
                return clientMap.Count;
            }
        }
        // 客户端连接时修改相应事件
        void socketServer_ConnectChanged(SocketClient c)
        {
            // GetClient is overridden below so every accepted client is a TcpClient.
            TcpClient client = c as TcpClient;
            if (client.State == SocketState.Connect)
            {
                // A fresh frame buffer per connection; each handler wraps a client event with this
                // client.
                client.StreamManage = new StreamManage();
                client.Received += (id, manage) =>
                {
                    if (Received != null)
                        Received(client, id, manage);
                };
                client.ReceivedFile += (path, name) =>
                {
                    if (ReceivedFile != null)
                        ReceivedFile(client, path, name);
                };
                client.OnProgress += (percent) =>
                {
                    if (OnProgress != null)
                        OnProgress(client, percent);
                };
                lock (objLock)
                {
                    // An entry with the same remote address text is replaced.
                    clientMap[client.RemoteEndPoint] = client;
                }
            }
            else if (client.State == SocketState.Abnormal)
            {
                lock (objLock)
                {
                    // Abnormal is the state a remote close or I/O error sets.
                    clientMap.Remove(client.RemoteEndPoint);
                }
            }
        }
        /// <summary>
        /// 获取一个客户端连接对象
        /// </summary>
        /// <returns></returns>
        protected override SocketClient GetClient()
        {
            return new TcpClient();
        }
        public event ReceivedHandle Received;
        public event ServerReceiveFileHandle ReceivedFile;
        public event OnProgressHandle OnProgress;
        /// <summary>
        /// 获取所有连接
        /// </summary>
        /// <returns></returns>
        public List<TcpClient> GetClients()
        {
            lock (objLock)
            {
                // A copy, so callers can iterate while clients come and go.
                return new List<TcpClient>(clientMap.Values);
            }
        }

        Object objLock = new Object();
        private Dictionary<String, TcpClient> clientMap;
        /// <summary>
        /// 获取指定IP连接
        /// </summary>
        /// <param name="ip">IP</param>
        /// <returns></returns>
        public TcpClient GetClient(String ip)
        {
            lock (objLock)
            {
                // Keys come from IPEndPoint.ToString and so include the port, in address:port
                // form.
                if (!clientMap.ContainsKey(ip))
                    return null;
                return clientMap[ip];
            }
        }

        public void BroadCast(IMsgEntity msg)
        {
            lock (objLock)
            {
                // Sends synchronously to each client in turn while holding the lock, so connects
                // and disconnects wait until the loop ends.
                foreach (TcpClient c in clientMap.Values)
                {
                    c.Send(msg);
                }
            }
        }
    }


}
