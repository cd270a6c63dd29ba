/*
 * Checks StreamManage's binary round trip. Every written kind reads back in either byte order, and
 * IsBig alone picks big- or little-endian layout. A short read sets the error flag without moving
 * Position. The hex text helpers reject malformed input, and Serialize frames an entity as length,
 * ID and body.
 */
using System;
using TALVANEX.Entity;
using TALVANEX.IO;
using Xunit;

namespace Tests
{
    public class ByteStreamTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EveryKindReadsBackInBothByteOrders(bool isBig)
        {
            var time = new DateTime(2026, 12, 18, 10, 30, 0);
            // Writer and reader must use the same IsBig; all numeric reads share one err flag, so
            // a single failed read would leave it true for the final check.
            var w = new StreamManage { IsBig = isBig };
            w.WriteInt16(-2); w.WriteUInt16(65534); w.WriteInt32(-123456); w.WriteUInt32(4000000000);
            w.WriteInt64(-9876543210L); w.WriteUInt64(18000000000000000000UL); w.WriteBoolean(true);
            w.WriteString("中文 text"); w.WriteDouble(-2.5e-3); w.WriteDecimal(-12345.6789m); w.WriteDateTime(time);

            var r = new StreamManage(w.ToArray()) { IsBig = isBig };
            bool err = false;
            Assert.Equal(-2, r.ReadInt16(ref err));
            Assert.Equal(65534, r.ReadUInt16(ref err));
            Assert.Equal(-123456, r.ReadInt32(ref err));
            Assert.Equal(4000000000, r.ReadUInt32(ref err));
            Assert.Equal(-9876543210L, r.ReadInt64(ref err));
            Assert.Equal(18000000000000000000UL, r.ReadUInt64(ref err));
            Assert.True(r.ReadBoolean());
            Assert.Equal("中文 text", r.ReadString());
            Assert.Equal(-2.5e-3, r.ReadDouble(ref err));
            Assert.Equal(-12345.6789m, r.ReadDecimal(ref err));
            Assert.Equal(time, r.ReadDateTime());
            Assert.False(err);
            // Zero bytes left shows the reads consumed exactly what was written, with no padding
            // or leftover.
            Assert.Equal(0, r.Available);
        }

        [Fact]
        public void ByteOrderDecidesTheLayout()
        {
            // No IsBig is set here, so the 1,2,3,4 layout shows big-endian is the default.
            var big = new StreamManage();
            big.WriteInt32(0x01020304);
            var little = new StreamManage { IsBig = false };
            little.WriteInt32(0x01020304);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, big.ToArray());
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, little.ToArray());
        }

        [Fact]
        public void ShortReadsReportAnErrorAndKeepThePosition()
        {
            // Four bytes: too few for an 8-byte Int64, and the leading 0,5 is read as a string
            // length of 5 with only 2 bytes after it.
            var r = new StreamManage(new byte[] { 0, 5, 1, 2 });
            bool err = false;
            r.ReadInt64(ref err);
            Assert.True(err);
            Assert.Equal(0, r.Position);
            Assert.Null(r.ReadString()); // a length of 5 with only 2 bytes behind it
        }

        [Fact]
        public void HexConversions()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1B }, StreamManage.HexStringToByteArray("0A 1B"));
            // An odd count of hex digits and a non-hex digit both give null, not an exception.
            Assert.Null(StreamManage.HexStringToByteArray("0A1"));
            Assert.Null(StreamManage.HexStringToByteArray("0G"));
            Assert.Equal("0A FF", StreamManage.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("", StreamManage.ByteArrayToHexString(null));
        }

        class Entity : IMsgEntity
        {
            public int ID { get { return 0x0102; } }
            public void Read(StreamManage manage) { }
            public void Write(StreamManage manage) { manage.WriteInt16(0x0304); }
        }

        [Fact]
        public void SerializeFramesLengthIdAndBody()
        {
            // Traced frame: 0,0,0,6 is a 32-bit length of 6 covering what follows; 0,0,1,2 is ID
            // 0x0102 in four bytes; 3,4 is the body from Write, and 4 + 2 = 6.
            Assert.Equal(new byte[] { 0, 0, 0, 6, 0, 0, 1, 2, 3, 4 }, StreamManage.Serialize(new Entity()));
        }
    }
}
