/*
 * Self-serializing message whose ID is written ahead of its body by SocketClient.Send.
 */
namespace TALVANEX.Entity
{
    /// <summary>
    /// 数据序列化消息接口
    /// </summary>
    public interface IMsgEntity : IDataEntity
    {
        int ID
        {
            get;
        }
    }

}
