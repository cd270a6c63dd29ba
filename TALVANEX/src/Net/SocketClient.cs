/*
 * Wraps a TCP socket that is either connected outward through Connect or handed over by
 * SocketServer through BindSocket, then keeps one asynchronous receive posted at a time and raises
 * Receive with each chunk of bytes. State changes flow through SocketColseHandle and Dispose into
 * OnConnectChanged, which raises ConnectChanged and, for Abnormal with a positive
 * ReconnectionTime, starts a background thread that retries the saved endpoints. Send writes
 * synchronously, splitting large data into SendBufferSize pieces, while BeginSend queues one
 * asynchronous write. The socket field is shared by all of these and is null whenever no
 * connection is held; Close is what clears it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evraro.Tools;
using TALVANEX.Entity;
using TALVANEX.IO;

namespace TALVANEX.Net
{
    /// <summary>
    /// Socket数据接收包装
    /// </summary>
    /// <param name="client"></param>
    /// <param name="data"></param>
    public delegate void SocketReceiveEventHandler(SocketClient client, Byte[] data);

    /// <summary>
    /// Socket状态变更包装
    /// </summary>
    /// <param name="client"></param>
    public delegate void SocketConnectChangedEventHandler(SocketClient client);
    /// <summary>
    /// 连接状态
    /// </summary>
    public enum SocketState
    {
        Dispose = 0,  //已关闭
        Connect = 1,  //连接中
        /// <summary>
        /// Set only by Connect(EndPoint[]) when no endpoint accepts; no reconnect attempt follows
        /// this state.
        /// </summary>
        Failure = 2,  //连接失败
        /// <summary>
        /// Set when a live connection breaks through a remote close or an I/O error; with
        /// ReconnectionTime above zero this state alone starts the reconnect thread.
        /// </summary>
        Abnormal = 3  //连接异常,可连接
    }
    /// <summary>
    /// 一个Socket封装
    /// </summary>
    public class SocketClient : IDisposable
    {
        //IP或域名地址
        private EndPoint[] epList;
        /// <summary>
        /// Null while unconnected; Close clears it, so CreateSocket builds a new socket for each
        /// later connect attempt.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// One-way flag set by Dispose; receive, send and the reconnect loop check it to stop
        /// working after disposal.
        /// </summary>
        private Boolean IsDispose;
        /// <summary>
        /// 断线重连时间
        /// </summary>
        public Int32 ReconnectionTime { get; set; }
        /// <summary>
        /// 发送缓冲区大小
        /// </summary>
        public Int32 SendBufferSize { get; set; }
        /// <summary>
        /// 接受缓冲区
        /// </summary>
        public Int32 ReceiveBufferSize { get; set; }
        /// <summary>
        /// 获取连接端口
        /// </summary>
        public EndPoint LocalEndPoint { get; private set; }
        /// <summary>
        /// 获取对方远程ip
        /// </summary>
        public String RemoteEndPoint { get; set; }
        /// <summary>
        /// Socket状态
        /// </summary>
        public SocketState State { get; private set; }
        /// <summary>
        /// 数据缓冲
        /// </summary>
        public StreamManage StreamManage { get; set; }
        /// <summary>
        /// 构造
        /// </summary>
        public SocketClient()
        {
            // Both sizes are applied to the socket when it is created or bound, so they must be
            // set before Connect or BindSocket to reach it; Send also reads SendBufferSize as its
            // chunk size on each call.
            SendBufferSize = 65536;
            ReceiveBufferSize = 65536;
            // ReconnectionTime stays 0, so by default a broken connection is not retried.
            State = SocketState.Dispose;
        }
        /// <summary>
        /// 将连接好的socket绑定到当前管理器
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal Boolean BindSocket(Socket s)
        {
            // Takes over a socket a listener already accepted and refuses when one is bound.
            // ConnectChanged is raised with Connect before any receive starts, so handlers
            // attached there (TcpServer sets StreamManage and hooks events) are in place before
            // the first bytes arrive; the caller must then call BeginReceive.
            if (socket != null)
                return false;
            socket = s;
            try
            {
                RemoteEndPoint = socket.RemoteEndPoint.ToString();
                LocalEndPoint = socket.LocalEndPoint;
                socket.SendBufferSize = SendBufferSize;
                socket.ReceiveBufferSize = ReceiveBufferSize;
                socket.Blocking = true;
                State = SocketState.Connect;
                OnConnectChanged();
                return true;
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("BindSocket Error", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// 开始连接
        /// </summary>
        /// <param name="ip">域名或ip</param>
        /// <param name="port">目的端口</param>
        /// <returns></returns>
        public Boolean Connect(String ip, Int32 port)
        {
            // The text goes through IPAddress.Parse, so it must be an address literal; a malformed
            // one throws FormatException out of this method.
            return Connect(new EndPoint[] { new IPEndPoint(IPAddress.Parse(ip), port) });
        }
        /// <summary>
        /// 开始连接
        /// </summary>
        /// <param name="eps">多个连接地址</param>
        /// <returns></returns>
        public virtual Boolean Connect(EndPoint[] eps)
        {
            // Refuses after Dispose or while a socket is held. The endpoint list is kept so
            // OnRepeat can retry the same addresses later.
            if (IsDispose) return false;
            if (socket != null) return false;
            epList = eps;
            // Failure is raised to listeners, and since OnConnectChanged only reconnects on
            // Abnormal, nothing retries.
            if (!OnConnect())
            {
                State = SocketState.Failure;
                OnConnectChanged();
                return false;
            }
            // OnConnect has already set State to Connect, so listeners see Connect before the
            // first receive is posted.
            OnConnectChanged();
            BeginReceive();
            return true;
        }
        /// <summary>
        /// 连接
        /// </summary>
        private Boolean OnConnect()
        {
            // Tries the endpoints in order and keeps the first that accepts. A failed attempt
            // closes and nulls the socket so the next pass creates a new one; an empty list or all
            // failures leave it null and return false. E.g. with three endpoints where only the
            // second answers, the first socket is discarded and the second is kept and the third
            // never tried.
            try
            {
                foreach (EndPoint ep in epList)
                {
                    if (!CreateSocket())
                        return false;
                    try
                    {
                        socket.Connect(ep);
                        break;
                    }
                    catch (Exception ex)
                    {
                        socket.Close();
                        socket = null;
                        SysLog.WriteLog("OnConnect Error", ex.ToString());
                    }
                }
                if (socket == null)
                    return false;
                    
                State = SocketState.Connect;
                try
                {
                    // Read in its own try so a failure here only blanks the text and the
                    // connection still counts as made.
                    RemoteEndPoint = socket.RemoteEndPoint.ToString();
                }
                catch (Exception ex)
                {
                    RemoteEndPoint = "";
                    SysLog.WriteLog("OnConnectRemoteEndPoint Error", ex.ToString());
                }
                LocalEndPoint = socket.LocalEndPoint;
                return true;
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("SocketClient OnConnect", ex.ToString()); 
                return false;
            }
        }
        /// <summary>
        /// 重新连接
        /// </summary>
        private void OnRepeat()
        {
            // Runs on the thread started by OnConnectChanged. Sleeps ReconnectionTime milliseconds
            // before every attempt, e.g. 5000 gives one try every five seconds, and ends only on
            // success or once disposed; success raises ConnectChanged and restarts receiving just
            // as Connect does.
            while (true)
            {
                try
                {
                    Thread.Sleep(ReconnectionTime);
                    if (IsDispose)
                        return;
                    if (OnConnect())
                    {
                        OnConnectChanged();
                        BeginReceive();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    SysLog.WriteLog("OnRepeat Error", ex.ToString());
                }
            }
        }
        /// <summary>
        /// 创建Socket
        /// </summary>
        /// <returns></returns>
        private Boolean CreateSocket()
        {
            // An existing socket is kept, so a new one is built only after OnConnect or Close has
            // cleared the field; it is always IPv4 TCP.
            if (socket != null)
                return true;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.SendBufferSize = SendBufferSize;
            socket.ReceiveBufferSize = ReceiveBufferSize;
            return true;
        }
        #region 接收

        /// <summary>
        /// 接收数据
        /// </summary>
        internal Boolean BeginReceive()
        {
            // Posts one asynchronous receive into a new buffer passed as the state object, so each
            // callback reads its own bytes. A posting failure on a live connection is treated as a
            // break and goes through SocketColseHandle(1).
            if (socket == null)
                return false;
            if (IsDispose)
                return false;
            while (true)
            {
                try
                {
                    Byte[] buf = new Byte[ReceiveBufferSize];
                    socket.BeginReceive(buf, 0, ReceiveBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), buf);
                    return true;
                }
                catch (Exception ex)
                {
                    SysLog.WriteLog("BeginReceive Error", ex.ToString());
                    if (IsDispose)
                        return false;
                    if (State != SocketState.Connect)
                        return false;
                    SocketColseHandle(1);
                    return false;
                }
            }
        }


        /// <summary>
        /// 数据接收回调
        /// </summary>
        /// <param name="ia"></param>
        private void ReceiveCallback(IAsyncResult ia)
        {
            // Runs on an I/O thread. If EndReceive throws, receiving is posted again; BeginReceive
            // returns false without posting once the socket is null.
            Int32 count = 0;
            try
            {
                count = socket.EndReceive(ia);
            }
            catch
            {
                BeginReceive();
                return;
            }

            // Marks the connection Abnormal, which closes the socket and may start reconnection.
            if (count < 1) //远端关闭
            {
                SocketColseHandle(1);
                return;
            }
            if (IsDispose)
                return;
            Byte[] buf = (Byte[])ia.AsyncState;
            // Only the filled part is passed on: with the default 65536-byte buffer a 100-byte
            // read yields a 100-byte array, while a full read hands over the buffer itself without
            // copying.
            if (ReceiveBufferSize > count)
            {
                Byte[] data = new Byte[count];
                Array.Copy(buf, 0, data, 0, count);
                OnReceive(data);
            }
            else
            {
                OnReceive(buf);
            }
            // 重新开始接收
            BeginReceive();
        }
        #endregion
        /// <summary>
        /// Socket关闭后处理方式
        /// </summary>
        /// <param name="handle"></param>
        protected void SocketColseHandle(Int32 handle)
        {
            // handle 0 closes as Dispose and 1 as Abnormal; any other value closes but leaves
            // State at Connect. Only a Connect state is acted on, so failures after the first one
            // do nothing.
            if (IsDispose)
                return;
            // Checked and changed under the lock, so that a send and the receive callback failing
            // together close the socket and start reconnecting once.
            lock (objLock)
            {
                if (State != SocketState.Connect)
                    return;
                switch (handle)
                {
                    case 0:
                        State = SocketState.Dispose;
                        break;
                    case 1:
                        State = SocketState.Abnormal;
                        break;
                }
            }
            // Close and the notification run outside the lock; OnConnectChanged may start the
            // reconnect thread.
            Close();
            OnConnectChanged();
        }
        /// <summary>
        /// Held while a whole frame is built and written, so frames from Send(IMsgEntity),
        /// Send(IMsg) and BeginSend do not interleave.
        /// </summary>
        protected Object sendLock = new Object();
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="entity">IMsgEntity</param>
        public void Send(IMsgEntity entity)
        {
            lock (sendLock)
            {
                // The ID header and entity body are written first, then their total length is
                // placed at position 0, in front of the ID, which is the layout
                // TcpClient.OnReceive reads: length, then ID, then body.
                StreamManage sm = new StreamManage();
                sm.WriteHeadInt32(entity.ID);
                entity.Write(sm);
                Byte[] tmp = StreamManage.GetInt32Bytes(sm.Length, sm.IsBig);
                sm.Write(0, tmp);
                Send(sm.ToArray());
            }
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="msg">IMsg</param>
        public void Send(IMsg msg)
        {
            lock (sendLock)
            {
                String reason = "";
                // Same frame layout as above, but the body comes from reflection over the
                // message's members.
                ReflectWritter sm = new ReflectWritter();
                sm.WriteHeadInt32(msg.ID);
                sm.WriteObj(msg, out reason);
                Byte[] tmp = StreamManage.GetInt32Bytes(sm.Length, sm.IsBig);
                sm.Write(0, tmp);
                Send(sm.ToArray());
            }
        }

        /// <summary>
        /// 发送字节
        /// </summary>
        /// <param name="data"></param>
        public Boolean Send(Byte[] data)
        {
            // Empty input and a disposed client count as success with nothing sent.
            if (data == null || data.Length == 0) return true;
            if (IsDispose) return true;
            Int32 tmplen = 0;
            // Larger data goes out in SendBufferSize pieces: 150000 bytes with 65536 gives 65536,
            // 65536 and 18928. Any short write or lost connection returns false and leaves the
            // rest unsent.
            if (data.Length > SendBufferSize)
            {
                ByteStream stream = new ByteStream(data);
                while (stream.Available > 0)
                {
                    Byte[] tmp = stream.Read(Math.Min(stream.Available, SendBufferSize));
                    if (State != SocketState.Connect)
                        return false;
                    while (true)
                    {
                        try
                        {
                            tmplen = socket.Send(tmp);
                            break;
                        }
                        catch (Exception ex)
                        {
                            SysLog.WriteLog("Send Buffer Error", ex.ToString());
                            if (IsDispose)
                                return false;
                            if (State != SocketState.Connect)
                                return false;
                            SocketColseHandle(1);
                            return false;
                        }
                    }
                    if (tmp.Length != tmplen)
                        return false;
                }
                return true;
            }
            else
            {
                // A single write; true only when the socket reports every byte sent.
                if (State != SocketState.Connect)
                    return false;
                while (true)
                {
                    try
                    {
                        tmplen = socket.Send(data);
                        break;
                    }
                    catch (Exception ex)
                    {
                        SysLog.WriteLog("Send Error", ex.ToString());
                        if (IsDispose)
                            return false;
                        if (State != SocketState.Connect)
                            return false;
                        // SocketColseHandle moves the state off Connect, so the next pass fails on
                        // the closed socket and returns false.
                        SocketColseHandle(1);
                        continue;
                    }
                }
                return data.Length == tmplen;
            }
        }
        /// <summary>
        /// 异步发送数据
        /// </summary>
        /// <param name="data"></param>
        public Boolean BeginSend(Byte[] data)
        {
            // Returns true as soon as the write is queued; its outcome is seen only by
            // SendCallback, which logs failures and reports nothing back. Unlike Send, a disposed
            // client returns false here.
            if (data == null || data.Length == 0) return true;
            if (IsDispose) return false;
            if (State != SocketState.Connect)
                return false;
            lock (sendLock)
            {
                while (true)
                {
                    try
                    {
                        socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
                        return true;
                    }
                    catch (Exception)
                    {
                        if (IsDispose) return false;
                        if (State != SocketState.Connect)
                            return false;
                        SocketColseHandle(1);
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// 异步发送数据回调
        /// </summary>
        /// <param name="ia"></param>
        private void SendCallback(IAsyncResult ia)
        {
            try
            {
                socket.EndSend(ia);
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("SendCallback Error", ex.ToString());
            }
        }
        /// <summary>
        /// Raised with every received chunk before any framing; TcpClient parses frames after
        /// raising it.
        /// </summary>
        public event SocketReceiveEventHandler Receive;
        /// <summary>
        /// 接收数据通知用户程序
        /// </summary>
        /// <param name="data">数据</param>
        protected virtual void OnReceive(Byte[] data)
        {
            try
            {
                // Handler exceptions are logged and swallowed so receiving carries on.
                if (Receive == null) return;
                Receive(this, data); //执行事件
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("OnReceive Error", ex.ToString());
            }
        }
        public event SocketConnectChangedEventHandler ConnectChanged;

        protected virtual void OnConnectChanged()
        {
            // ConnectChanged is raised first; then only Abnormal with ReconnectionTime above zero
            // starts a low-priority background thread running OnRepeat.
            if (ConnectChanged != null)
            {
                ConnectChanged(this); //执行事件
            }
            switch (State)
            {
                case SocketState.Connect:
                    break;
                case SocketState.Abnormal:
                    if (ReconnectionTime > 0)
                    {
                        Thread repeatCon = new Thread(new ThreadStart(OnRepeat));
                        repeatCon.IsBackground = true;
                        repeatCon.Priority = ThreadPriority.Lowest;
                        repeatCon.Start();
                    }
                    break;
                case SocketState.Failure:
                    break;
                case SocketState.Dispose:
                    break;
            }
        }

        /// <summary>
        /// Guards both the state switch in SocketColseHandle and Close, so a close cannot
        /// interleave with that check.
        /// </summary>
        private Object objLock = new Object();
        /// <summary>
        /// 关闭一个Socket
        /// </summary>
        internal void Close()
        {
            Monitor.Enter(objLock);
            try
            {
                // Shutdown and Disconnect errors are logged and ignored so the socket is still
                // closed and the field cleared; a later call finds null and returns.
                if (socket == null)
                    return;
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(false);
                }
                catch (Exception ex)
                {
                    SysLog.WriteLog("socketShutdown Error", ex.ToString());
                }
                try
                {
                    socket.Close();
                }
                catch (Exception ex)
                {
                    SysLog.WriteLog("socketClose Error", ex.ToString()); 
                }
                socket = null;
            }
            finally
            {
                Monitor.Exit(objLock);
            }
        }
        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            // Later calls return at once. In Dispose or Abnormal state the socket was never opened
            // or was already closed by SocketColseHandle, so only the flag is set; the flag also
            // ends a running OnRepeat after its current sleep.
            if (IsDispose) return;
            IsDispose = true;
            if (State == SocketState.Dispose) return;
            if (State == SocketState.Abnormal) return;
            State = SocketState.Dispose;
            Close();
            OnConnectChanged();
        }
        /// <summary>
        /// 获取连接的IP
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // The remote address text, which TcpServer also uses as the key for this client.
            return RemoteEndPoint;
        }
    }
}
