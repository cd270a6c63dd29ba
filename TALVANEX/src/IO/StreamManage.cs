/*
 * Encodes typed values into a ByteStream and decodes them back, with IsBig choosing whether
 * multi-byte integers are stored high byte first (the default) or low byte first. Writers append
 * to the end of the buffer (Write(index, …) inserts), and readers consume from the shared
 * Position. Data is therefore read back by calling the readers in the same order the writers were
 * called. Readers that take a ref isErr flag set it and return 0 when too few bytes remain.
 * Strings carry a 16-bit UTF-8 byte-count prefix, doubles and times travel as Int64, and decimals
 * use a fixed 16-byte layout. Static helpers build ordered byte arrays, convert between bytes and
 * spaced hex text, and Serialize frames a message as length, ID and body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using TALVANEX.Entity;

namespace TALVANEX.IO
{
    /// <summary>
    /// 字节流管理
    /// </summary>
    public class StreamManage
    {
        #region 变量

        /// <summary>
        /// Shared by every reader and writer here. Writes grow it, and reads advance its Position.
        /// </summary>
        protected ByteStream ByteStream;

        #endregion

        #region 属性

        /// <summary>
        /// 是否高位在前
        /// </summary>
        public bool IsBig { get; set; }

        #endregion

        #region

        /// <summary>
        /// High byte first by default. IsBig is consulted on each multi-byte call, so it must be
        /// set before the values it should affect are written or read.
        /// </summary>
        public StreamManage()
        {
            IsBig = true;
            this.ByteStream = new ByteStream();
        }
        public StreamManage(byte[] data)
        {
            IsBig = true;
            // The given bytes are ready to read from Position 0.
            this.ByteStream = new ByteStream(data);
        }

        #endregion

        #region 方法

        /// <summary>
        /// 获取或设置指定下标位置的字节值
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte this[int index]
        {
            get
            {
                // Indexes the whole buffer, independent of Position.
                return this.ByteStream[index];
            }
            set
            {
                this.ByteStream[index] = value;
            }
        }

        /// <summary>
        /// 写入时间
        /// </summary>
        /// <param name="time"></param>
        public virtual void WriteDateTime(DateTime time)
        {
            // Only Ticks are stored, so DateTimeKind is lost and the value comes back as
            // Unspecified. The 8 bytes follow IsBig.
            WriteInt64(time.Ticks);
        }

        /// <summary>
        /// 读取时间
        /// </summary>
        /// <returns></returns>
        public virtual DateTime ReadDateTime()
        {
            bool isErr = false;
            // The error flag is dropped. With fewer than 8 bytes, ReadInt64 yields 0 and the
            // result is DateTime.MinValue. A tick count outside DateTime's range makes the
            // constructor throw.
            long d = ReadInt64(ref isErr);
            return new DateTime(d);
        }

        /// <summary>
        /// 读取decimal值
        /// </summary>
        /// <param name="isErr"></param>
        /// <returns></returns>
        public virtual decimal ReadDecimal(ref bool isErr)
        {
            // Reads 16 raw bytes with no regard to IsBig. null means fewer than 16 remain, and
            // Position has not moved.
            byte[] bits = ByteStream.Read(16);
            isErr = false;
            if (bits == null)
            {
                isErr = true;
                return 0;
            }
            // Holds four ints in the layout decimal.GetBits produces: the low, middle and high
            // parts of the 96-bit integer, then the sign and scale flags.
            int[] dBits = new int[bits.Length / 4];
            for (int i = 0; i < dBits.Length; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Each int is rebuilt low byte first, mirroring WriteDecimal; for example,
                    // bytes 01 00 00 00 make 1. For j = 3, a byte of 0x80 or more shifts into the
                    // sign bit, which restores a negative flag word.
                    dBits[i] |= bits[i * 4 + j] << (j * 8);
                }
            }
            // The decimal constructor throws on a flag word that is not a valid sign and scale, so
            // bytes not produced by WriteDecimal can fail here.
            return new decimal(dBits);
        }

        /// <summary>
        /// 写入decimal值
        /// </summary>
        /// <param name="value"></param>
        public virtual void WriteDecimal(decimal value)
        {
            // Ignores IsBig: each of the four ints is written low byte first, 16 bytes in all.
            // Example: value 1 gives 01 00 00 00 followed by twelve zero bytes.
            int[] dBits = decimal.GetBits(value);
            byte[] bits = new byte[dBits.Length * 4];
            for (int i = 0; i < dBits.Length; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // The cast keeps the low 8 bits after the shift, which picks byte j of the
                    // int.
                    bits[i * 4 + j] = (byte)(dBits[i] >> (j * 8));
                }
            }
            // Goes through the virtual WriteByte, so an override sees each of the 16 bytes. The
            // integer writers instead hand ByteStream whole arrays.
            foreach (byte item in bits)
            {
                WriteByte(item);
            }
        }

        /// <summary>
        /// 读取头部的Int32
        /// </summary>
        /// <returns></returns>
        public virtual int ReadHeadInt32(ref bool isErr, ref int headLen)
        {
            // headLen is set to 4 even when isErr comes back true, so check isErr before using
            // either value.
            headLen = 4;
            return ReadInt32(ref isErr);
        }

        /// <summary>
        /// 写入头部的Int32
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteHeadInt32(Int32 v)
        {
            // Writes the same bytes as WriteInt32, which is what ReadHeadInt32 reads back.
            WriteInt32(v);
        }

        /// <summary>
        /// 将字节写入指定的位置
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        public virtual void Write(int index, byte[] v)
        {
            // Inserting at or before Position shifts unread bytes up without moving Position, so
            // the next read starts inside the inserted bytes. Serialize uses index 0 on a stream
            // it has not read from.
            ByteStream.Write(index, v);
        }

        /// <summary>
        /// 写入数组
        /// </summary>
        /// <param name="v"></param>
        public virtual void Write(byte[] v)
        {
            ByteStream.Write(v);
        }

        /// <summary>
        /// 写入Byte
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteByte(byte v)
        {
            this.ByteStream.WriteByte(v);
        }

        /// <summary>
        /// 写入Boolean
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteBoolean(Boolean v)
        {
            // Writes one byte per flag. ReadBoolean treats any nonzero byte as true.
            this.ByteStream.WriteByte(v ? (byte)0x01 : (byte)0x00);
        }

        /// <summary>
        /// 写入Int16
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteInt16(Int16 v)
        {
            ByteStream.Write(GetInt16Bytes(v, IsBig));
        }

        /// <summary>
        /// 写入UInt16
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteUInt16(UInt16 v)
        {
            ByteStream.Write(GetUInt16Bytes(v, IsBig));
        }

        /// <summary>
        /// 写入Int32
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteInt32(Int32 v)
        {
            // Example: 0x01020304 is written as 01 02 03 04 when IsBig, and 04 03 02 01 otherwise.
            ByteStream.Write(GetInt32Bytes(v, IsBig));
        }

        /// <summary>
        /// 写入UInt32
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteUInt32(UInt32 v)
        {
            ByteStream.Write(GetUInt32Bytes(v, IsBig));
        }

        /// <summary>
        /// 写入Int64
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteInt64(Int64 v)
        {
            ByteStream.Write(GetInt64Bytes(v, IsBig));
        }
        public virtual void WriteUInt64(UInt64 v)
        {          
            ByteStream.Write(GetUInt64Bytes(v, IsBig));
        }
        /// <summary>
        /// Applies the same reversal rule as the other Get…Bytes helpers and yields 8 bytes.
        /// </summary>
        public static byte[] GetUInt64Bytes(UInt64 v,bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }
        /// <summary>
        /// 写入String
        /// </summary>
        /// <param name="v"></param>
        public virtual void WriteString(String v)
        {
            // Null and empty both write a two-byte zero length, so ReadString returns "" for
            // either and null is not preserved.
            if (v == null || v.Length == 0)
            {
                WriteInt16(0);
            }
            else
            {
                // The prefix counts UTF-8 bytes, not chars. Example: "é" is 1 char but 2 bytes, so
                // with IsBig it is written as 00 02 then C3 A9.
                UTF8Encoding utf8 = new UTF8Encoding();
                byte[] bytes = utf8.GetBytes(v);
                // The reader takes this prefix as UInt16, so a text of more than 65535 bytes
                // throws here instead of writing a wrong length.
                WriteUInt16(checked((UInt16)bytes.Length));
                if (bytes.Length != 0)
                    ByteStream.Write(bytes);
            }
        }

        /// <summary>
        /// 写入Double
        /// </summary>
        /// <param name="value"></param>
        public virtual void WriteDouble(double value)
        {
            // Stores the IEEE 754 bit pattern as an Int64, so the double follows IsBig and every
            // bit pattern, NaN included, reads back exactly.
            WriteInt64(BitConverter.DoubleToInt64Bits(value));
        }
        /// <summary>
        /// 读取指定长度的字节
        /// </summary>
        /// <param name="len">读取的字节长度</param>
        /// <returns></returns>
        public virtual byte[] Read(int len)
        {
            // Returns null, not a partial array, when fewer than len bytes remain.
            return ByteStream.Read(len);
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
            // Returns fewer than count when the stream runs short, and 0 when nothing was left.
            return this.ByteStream.Read(buffer, offset, count);
        }
        /// <summary>
        /// 读取Byte
        /// </summary>
        /// <returns></returns>
        public virtual byte ReadByte(ref bool isErr)
        {
            // Uses the array form rather than Read(), so an empty stream is reported through isErr
            // instead of as a 0 byte.
            byte[] data = ByteStream.Read(1);
            isErr = false;
            if (data == null)
            {
                isErr = true;
                return 0;
            }
            return data[0];
        }
        /// <summary>
        /// 读取Boolean
        /// </summary>
        /// <returns></returns>
        public virtual bool ReadBoolean()
        {
            // Has no error flag: at end of data the stream read returns 0, so this yields false
            // and Position does not move.
            return ByteStream.Read() != 0x00;
        }
        /// <summary>
        /// 读取Int16
        /// </summary>
        /// <returns></returns>
        public virtual Int16 ReadInt16(ref bool isErr)
        {
            byte[] by = ByteStream.Read(2);
            isErr = false;
            if (by == null)
            {
                isErr = true;
                return 0;
            }
            if (IsBig)
            {
                // Builds the value by shifts, so the host's byte order does not matter. Example:
                // FF FE with IsBig is 0xFFFE, which the Int16 cast turns into -2 in the default
                // unchecked context.
                return (Int16)(by[0] << 8 | by[1]);
            }
            else
            {
                return (Int16)(by[1] << 8 | by[0]);
            }
        }

        /// <summary>
        /// 读取UInt16
        /// </summary>
        /// <returns></returns>
        public virtual UInt16 ReadUInt16(ref bool isErr)
        {
            // Reinterprets the Int16 bits, so -2 read from FF FE becomes 65534.
            Int16 tmp = ReadInt16(ref isErr);
            if (isErr)
                return 0;
            return (UInt16)tmp;
        }
        /// <summary>
        /// 读取Int32
        /// </summary>
        /// <returns></returns>
        public virtual Int32 ReadInt32(ref bool isErr)
        {
            byte[] by = ByteStream.Read(4);
            isErr = false;
            if (by == null)
            {
                isErr = true;
                return 0;
            }
            if (IsBig)
            {
                // A first byte of 0x80 or more lands in the sign bit, so 80 00 00 00 gives
                // int.MinValue without a cast.
                return by[0] << 24 | by[1] << 16 | by[2] << 8 | by[3];
            }
            else
            {
                return by[3] << 24 | by[2] << 16 | by[1] << 8 | by[0];
            }
        }

        /// <summary>
        /// 读取UInt32
        /// </summary>
        /// <returns></returns>
        public virtual UInt32 ReadUInt32(ref bool isErr)
        {
            Int32 tmp = ReadInt32(ref isErr);
            if (isErr)
                return 0;
            return (UInt32)tmp;
        }
        /// <summary>
        /// 读取Int64
        /// </summary>
        /// <returns></returns>
        public virtual Int64 ReadInt64(ref bool isErr)
        {
            byte[] by = ByteStream.Read(8);
            isErr = false;
            if (by == null)
            {
                isErr = true;
                return 0;
            }
            byte[] tmp = new byte[8];
            // BitConverter.ToInt64 reads in the host's order, so for IsBig the bytes are first
            // reversed into tmp. On a little-endian host this undoes the reversal that WriteEndian
            // applied when writing.
            if (IsBig)
            {
                for (int i = 7, j = 0; i >= 0; i--, j++)
                {
                    tmp[j] = by[i];
                }
                return BitConverter.ToInt64(tmp, 0);
            }
            else
            {
                // Low byte first already matches BitConverter's order on a little-endian host.
                return BitConverter.ToInt64(by, 0);
            }
        }

        /// <summary>
        /// 读取UInt64
        /// </summary>
        /// <returns></returns>
        public virtual UInt64 ReadUInt64(ref bool isErr)
        {
            // Reinterprets the bits, so values above long.MaxValue written by WriteUInt64 come
            // back intact.
            Int64 tmp = ReadInt64(ref isErr);
            if (isErr)
                return 0;
            return (UInt64)tmp;
        }

        /// <summary>
        /// 读取String
        /// </summary>
        /// <returns></returns>
        public virtual String ReadString()
        {
            bool isErr = false;
            // Reads the prefix as UInt16, so lengths from 32768 to 65535 are not seen as negative.
            UInt16 d = ReadUInt16(ref isErr);
            if (isErr)
                return null;
            if (d == 0)
                return "";
            // The two prefix bytes are already consumed, so returning null here leaves Position 2
            // bytes further on. Example: prefix 5 with 3 bytes left gives null.
            if (this.ByteStream.Available < d)
                return null;

            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            byte[] b = this.ByteStream.Read(d);
            if (b == null)
                return null;

            // The encoder's second constructor argument makes invalid UTF-8 throw instead of
            // becoming replacement characters. Position is already past the text when that
            // happens.
            return utf8.GetString(b);
        }

        /// <summary>
        /// 读取Double
        /// </summary>
        /// <param name="isErr"></param>
        /// <returns></returns>
        public virtual double ReadDouble(ref bool isErr)
        {
            // On a short stream ReadInt64 gives 0 bits with isErr set, which decodes to 0.0.
            return BitConverter.Int64BitsToDouble(ReadInt64(ref isErr));
        }

        /// <summary>
        /// 获取流中所有已有的数据
        /// </summary>
        /// <returns></returns>
        public virtual byte[] ToArray()
        {
            return ByteStream.ToArray();
        }
        /// <summary>
        /// 读取数据的开始位置
        /// </summary>
        public virtual int Position
        {
            get
            {
                // Position, Available and Length all forward to the same ByteStream, so setting
                // Position here moves the cursor used by every reader.
                return ByteStream.Position;
            }
            set
            {
                ByteStream.Position = value;
            }
        }

        /// <summary>
        /// 可读取的字节数
        /// </summary>
        public virtual int Available
        {
            get
            {
                return ByteStream.Available;
            }
        }

        /// <summary>
        /// 字节流的长度
        /// </summary>
        public virtual int Length
        {
            get
            {
                return ByteStream.Length;
            }
        }

        /// <summary>
        /// 移除已经读取的数据
        /// </summary>
        public void RemoveRead()
        {
            // Compacts the buffer without changing Available. Indexes later used with this[] or
            // Write(index, …) shift down by the old Position.
            ByteStream.RemoveRead();
        }

        /// <summary>
        /// 清理数据
        /// </summary>
        public virtual void Clear()
        {
            // Drops all data and rewinds the cursor. IsBig keeps its value.
            ByteStream.Clear();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            // Has the same effect as Clear, so the instance can still be written afterward.
            ByteStream.Dispose();
        }

        #region static Method

        /// <summary>
        /// 根据是否高位在前，得到Int16值的字节
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static byte[] GetInt16Bytes(Int16 v, bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }

        /// <summary>
        /// 根据是否高位在前，得到UInt16值的字节
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static byte[] GetUInt16Bytes(UInt16 v, bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }

        /// <summary>
        /// 根据是否高位在前，得到Int32值的字节
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static byte[] GetInt32Bytes(Int32 v, bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }

        /// <summary>
        /// 根据是否高位在前，得到UInt32值的字节
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static byte[] GetUInt32Bytes(UInt32 v, bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }

        /// <summary>
        /// 根据是否高位在前，得到Int64值的字节
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static byte[] GetInt64Bytes(Int64 v, bool IsBig)
        {
            return WriteEndian(BitConverter.GetBytes(v), IsBig);
        }

        /// <summary>
        /// 根据是否高位在前，写入相关的字节
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        private static byte[] WriteEndian(byte[] bytes, bool IsBig)
        {
            // BitConverter.GetBytes uses the host's order, which is low byte first on
            // little-endian hosts, so the reversed copy is high byte first there. Example: Int16
            // 0x1234 gives 34 12, which is reversed to 12 34.
            if (IsBig)
            {
                List<byte> tmp = new List<byte>();
                for (int i = bytes.Length - 1; i > -1; i--)
                {
                    tmp.Add(bytes[i]);
                }
                return tmp.ToArray();
            }
            else
            {
                // Returned as given, in the host's order.
                return bytes;
            }
        }

        /// <summary>
        /// 十六进制字符串转数组
        /// </summary>
        /// <param name="hexstring"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string hexstring)
        {
            // Spaces are removed first, so "0A 1b" and "0A1b" both give 0A 1B. AllowHexSpecifier
            // accepts either letter case.
            hexstring = hexstring.Replace(" ", "");
            // Empty input or an odd number of hex digits yields null rather than a partial array.
            if (!String.IsNullOrEmpty(hexstring) && hexstring.Length % 2 == 0)
            {
                try
                {
                    MemoryStream stream = new MemoryStream();
                    for (int i = 0; i < hexstring.Length; i += 2)
                    {
                        byte tmp = byte.Parse(hexstring.Substring(i, 2),
                            System.Globalization.NumberStyles.AllowHexSpecifier);
                        stream.WriteByte(tmp);
                    }
                    return stream.ToArray();
                }
                catch (Exception)
                {
                    // A pair that is not hex makes byte.Parse throw, and the whole result becomes
                    // null.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// 数组转十六进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            string result = null;
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte gets a leading space and two uppercase digits, so {0x0A, 0xFF}
                    // builds " 0A FF".
                    result += " " + bytes[i].ToString("X2");
                }
            }
            // result stays null for null or empty input, which gives "".
            if (result == null)
                return "";
            // Drops the leading space, turning " 0A FF" into "0A FF", which HexStringToByteArray
            // parses back to the same bytes.
            return result.Remove(0, 1);
        }

        /// <summary>
        /// 将消息编码为带长度头的字节数组
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static byte[] Serialize(IMsgEntity msg)
        {

            // Starts with a fresh stream whose IsBig is true, so the ID is written high byte
            // first.
            StreamManage stream = new StreamManage();
            // The ID is written before the body, so the length computed below includes its 4
            // bytes.
            stream.WriteHeadInt32(msg.ID);

            // The message appends its own fields after the ID.
            msg.Write(stream);

            // Length is taken after the body is written. It covers ID plus body but not the prefix
            // itself, and uses stream.IsBig as it stands now. Example: a 6-byte body gives 10,
            // written as 00 00 00 0A when IsBig, for a 14-byte frame.
            byte[] data = GetInt32Bytes(stream.Length, stream.IsBig);
            // Inserted at index 0, so the length prefix comes before the ID.
            stream.Write(0, data);

            return stream.ToArray();
        }

        #endregion
        #endregion
    }
}
