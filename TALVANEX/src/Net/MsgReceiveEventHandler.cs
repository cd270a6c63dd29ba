namespace TALVANEX.Net
{
    /// <summary>
    /// 接收消息事件处理函数
    /// </summary>
    public delegate void MsgReceiveEventHandler(SocketClient client, int id, byte[] data);


}
