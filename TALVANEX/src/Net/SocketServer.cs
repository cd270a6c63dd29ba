/*
 * Listens on an IPv4 TCP endpoint and turns each accepted socket into a SocketClient from the
 * overridable GetClient, passing on the server's buffer sizes and forwarding its state changes
 * through ConnectChanged. One BeginAccept is outstanding at a time: each callback queues the next
 * before setting up its client, and a failed BeginAccept closes and rebinds the listener after a
 * second.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TALVANEX.Net
{
    /// <summary>
    /// Socket服务器端
    /// </summary>
    public class SocketServer : IDisposable
    {
        private Socket listenSocket;
        private IPEndPoint ipe;
        private Boolean IsDispose = false;
        /// <summary>
        /// 发送缓冲区大小
        /// </summary>
        public Int32 SendBufferSize { get; set; }
        /// <summary>
        /// 接受缓冲区大小
        /// </summary>
        public Int32 ReceiveBufferSize { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        public SocketServer()
        {
            // Copied onto every accepted client before it is bound.
            SendBufferSize = 65536;
            ReceiveBufferSize = 65536;
        }
        /// <summary>
        /// 监听
        /// </summary>
        /// <param name="port">端口</param>
        /// <returns></returns>
        public Boolean Listen(Int32 port)
        {
            // IPAddress.Any accepts on every local IPv4 interface.
            ipe = new IPEndPoint(IPAddress.Any, port);
            return Bind();
        }
        /// <summary>
        /// 监听
        /// </summary>
        /// <param name="addr">IP</param>
        /// <param name="port">端口</param>
        /// <returns></returns>
        public Boolean Listen(String addr, Int32 port)
        {
            ipe = new IPEndPoint(IPAddress.Parse(addr), port);
            return Bind();
        }
        /// <summary>
        /// 获取一个连接对象
        /// </summary>
        /// <returns></returns>
        protected virtual SocketClient GetClient()
        {
            return new SocketClient();
        }
        /// <summary>
        /// 绑定
        /// </summary>
        /// <returns></returns>
        private Boolean Bind()
        {
            // A failed Bind closes the new socket and returns false with no accept started;
            // otherwise up to 10000 pending connections may queue and accepting begins at once.
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listenSocket.Bind(ipe);
            }
            catch
            {
                listenSocket.Close();
                return false;
            }
            listenSocket.Blocking = true;
            listenSocket.Listen(10000);
            OnBeginAccept();
            return true;
        }
        /// <summary>
        /// 开始异步接收
        /// </summary>
        private void OnBeginAccept()
        {
            if (IsDispose)
                return;
            try
            {
                listenSocket.BeginAccept(new AsyncCallback(AcceptCallback), listenSocket);
            }
            catch (Exception)
            {
                // Only a failure while listening is recovered from by listening anew; after Close
                // or Dispose there is nothing to recover.
                if (IsDispose || listenSocket == null)
                    return;
                // Waits one second, then binds the same endpoint again, which posts a new accept
                // when it succeeds.
                Close();
                Thread.Sleep(1000);
                Bind();
            }
        }
        /// <summary>
        /// 异步接收回调
        /// </summary>
        /// <param name="ia"></param>
        protected virtual void AcceptCallback(IAsyncResult ia)
        {
            // A failed EndAccept leaves s null; BindSocket then fails inside its try and returns
            // false, so no receive starts for it.
            Socket s = null;

            try
            {
                s = listenSocket.EndAccept(ia);
            }
            catch
            {
            }
            // The next accept is queued before this client is set up, so a slow ConnectChanged
            // handler does not hold up new connections.
            ThreadPool.QueueUserWorkItem(o => OnBeginAccept(), null);
            SocketClient client = GetClient();
            client.SendBufferSize = SendBufferSize;
            client.ReceiveBufferSize = ReceiveBufferSize;
            // Subscribed before BindSocket, because binding raises the Connect change the server
            // must hear.
            client.ConnectChanged += new SocketConnectChangedEventHandler(OnConnectChanged);
            if (client.BindSocket(s))
            {
                client.BeginReceive();
            }
        }

        /// <summary>
        /// 关闭监听
        /// </summary>
        public void Close()
        {
            // Shutdown and Disconnect failures on the listener are ignored; clearing the field
            // keeps OnBeginAccept from rebinding. Accepted clients are not closed here.
            if (listenSocket == null)
                return;
            try
            {
                listenSocket.Shutdown(SocketShutdown.Both);
                listenSocket.Disconnect(false);
            }
            catch
            { }
            listenSocket.Close();
            listenSocket = null;
        }
        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            // The flag is set first so a pending accept callback does not post another accept.
            IsDispose = true;
            Close();
        }

        /// <summary>
        /// 连接状态变更
        /// </summary>
        public event SocketConnectChangedEventHandler ConnectChanged;
        protected virtual void OnConnectChanged(SocketClient client)
        {
            // A client leaving Connect is unhooked so its later changes are not heard; the current
            // change is still forwarded below.
            if (client.State != SocketState.Connect)
            {
                client.ConnectChanged -= OnConnectChanged;
            }
            if (ConnectChanged == null)
                return;
            ConnectChanged(client);
        }
    }

}
