/*
 * Holds a growable byte buffer with a single read cursor. Writes append to the list or insert into
 * it, the indexer overwrites in place, and reads take bytes from Position onward and advance it.
 * Available is the gap between the end of the data and the cursor, so writing and reading can be
 * interleaved on one instance. RemoveRead drops bytes already passed, and Clear and Dispose empty
 * the buffer and rewind the cursor. Running out of data gives 0, null or a short count from the
 * Read overloads, while the indexer throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALVANEX.IO
{
    /// <summary>
    /// 字节流
    /// </summary>
    public class ByteStream : IDisposable
    {
        #region 私有变量

        //存放数据的地方
        List<byte> dataList;

        #endregion

        #region 属性

        /// <summary>
        /// 读取数据的开始位置
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// 可读取的字节数
        /// </summary>
        public int Available
        {
            // Example: 10 stored bytes with Position 4 leave 6 to read. Position is set without a
            // range check, so a Position moved past the end gives a negative count.
            get { return dataList.Count - Position; }
        }

        /// <summary>
        /// 字节流的长度
        /// </summary>
        public int Length
        {
            get { return dataList.Count; }
        }

        /// <summary>
        /// 获取或设置指定下标位置的字节值
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte this[int index]
        {
            get
            {
                // Checks against the whole buffer, not Position, so bytes already read can be read
                // or patched again. An index at or past Length throws.
                if (index < dataList.Count)
                    return dataList[index];
                else
                    throw new NotImplementedException("字节流长度不足！");
            }
            set
            {
                if (index < dataList.Count)
                    dataList[index] = value;
                else
                    throw new NotImplementedException("字节流长度不足！");
            }
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// 字节流
        /// </summary>
        public ByteStream()
        {
            dataList = new List<byte>();
        }

        /// <summary>
        /// 用指定字节初始化字节流
        /// </summary>
        /// <param name="data">字节数组</param>
        public ByteStream(byte[] data)
        {
            dataList = new List<byte>();
            dataList.AddRange(data);
        }

        #endregion

        #region 方法

        /// <summary>
        /// 读取Byte类型数据，读取位置后移
        /// </summary>
        /// <returns></returns>
        public byte Read()
        {
            // An exhausted stream yields 0 without moving Position, and a caller cannot tell that
            // apart from a stored zero byte. StreamManage.ReadBoolean turns that 0 into false.
            if (Available < 1)
                return 0;
            byte data = dataList[Position];
            Position += 1;
            return data;
        }

        /// <summary>
        /// 读取指定长度的字节，读取位置后移
        /// </summary>
        /// <param name="len">读取的字节长度</param>
        /// <returns></returns>
        public byte[] Read(int len)
        {
            // A zero or negative length yields an empty array and leaves Position alone.
            if (len < 1)
            {
                return new byte[0];
            }
            // Too few bytes gives null with Position unchanged, so the same read can be tried
            // again after more data is written. Example: 3 available and len 4 returns null.
            if (Available < len)
            {
                return null;
            }
            byte[] data = new byte[len];
            dataList.CopyTo(Position, data, 0, len);
            Position += len;
            return data;
        }

        /// <summary>
        /// 从当前流中读取字节块，并将该数据写入 buffer，长度限定为count
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Clamps to what is left, so a short stream copies fewer bytes instead of failing.
            // Example: 5 available and count 8 copies 5 bytes into buffer from offset and returns
            // 5.
            count = Math.Min(count, Available);
            if (count == 0)
                return 0;
            // count is now between 1 and Available, so this read cannot return null.
            byte[] data = Read(count);
            data.CopyTo(buffer, offset);
            return count;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        public void WriteByte(byte data)
        {
            dataList.Add(data);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
            dataList.AddRange(data);
        }

        /// <summary>
        /// 从当前流中写入指定数据，写入起始位置为指定位置
        /// </summary>
        /// <param name="index">起始位置</param>
        /// <param name="data"></param>
        public void Write(int index, byte[] data)
        {
            // Inserts rather than overwrites, shifting later bytes up. Position is not adjusted.
            dataList.InsertRange(index, data);
        }

        /// <summary>
        /// 将流中的数据转换为字节数组并以数组的形式返回
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return dataList.ToArray();
        }

        /// <summary>
        /// 移除已经读取的数据
        /// </summary>
        public void RemoveRead()
        {
            if (Position == 0)
                return;
            // Drops the consumed prefix and rewinds, so Available is unchanged. Example: 10 bytes
            // with Position 4 become 6 bytes with Position 0.
            dataList.RemoveRange(0, Position);
            Position = 0;
        }

        /// <summary>
        /// 清理字节流
        /// </summary>
        public void Clear()
        {
            dataList.Clear();
            Position = 0;
        }

        #endregion

        #region IDisposable 成员

        public void Dispose()
        {
            // Only empties the list and rewinds the cursor, so the instance can still be written
            // afterward.
            Clear();
        }

        #endregion
    }
}
