/*
 * Contract for types that read and write their own fields through a StreamManage.
 */
using TALVANEX.IO;

namespace TALVANEX.Entity
{
    /// <summary>
    /// 数据序列化接口
    /// </summary>
    public interface IDataEntity
    {
        void Read(StreamManage manage);
        void Write(StreamManage manage);
    }

}
