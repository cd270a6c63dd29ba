/*
 * Message carrying only an ID; SocketClient.Send writes its members with ReflectWritter.
 */
namespace TALVANEX.Entity
{
    /// <summary>
    /// 用于反射转换消息
    /// </summary>
    public interface IMsg
    {
        int ID
        {
            get;
        }
    }

}
