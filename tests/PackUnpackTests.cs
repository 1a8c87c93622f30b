using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace App.Tests
{
    public class PackUnpackTests
    {
        // The example in PackUnpack.cs: header 0x71 with data 0x80, 0x01.
        static readonly byte[] Example = { 0x71, 0x81, 0x80, 0x81, 0x80, 0x80, 0x80, 0x80, 0x80, 0xF3 };

        static List<bool> Feed(PackUnpack unpacker, IEnumerable<byte> bytes)
        {
            return bytes.Select(unpacker.UnPackData).ToList();
        }

        [Fact]
        public void PackEncodesTheDocumentedFrame()
        {
            var pack = new List<byte> { 0x71, 0x80, 0x01 };
            Assert.True(new PackUnpack().PackData(ref pack));
            Assert.Equal(Example, pack);
        }

        [Fact]
        public void UnpackRoundTripsSevenDataBytes()
        {
            var data = new List<byte> { 0x42, 0xFF, 0x00, 0x80, 0x7F, 0x12, 0xC3, 0x01 };
            var pack = new List<byte>(data);
            var unpacker = new PackUnpack();
            unpacker.PackData(ref pack);

            var done = Feed(unpacker, pack);
            Assert.Equal(new[] { 9 }, done.Select((d, i) => d ? i : -1).Where(i => i >= 0));
            Assert.Equal(data, unpacker.GetUnPackRslt().Take(8));
        }

        [Fact]
        public void UnpackRefusesBadChecksumAndBrokenPackets()
        {
            var unpacker = new PackUnpack();
            var bad = (byte[])Example.Clone();
            bad[9] ^= 0x01;
            Assert.DoesNotContain(true, Feed(unpacker, bad));

            // A byte below 0x80 inside a packet drops it and is not taken as a new header, so
            // the packet it starts is lost as well; the next whole packet is decoded.
            var broken = Example.Take(5).Concat(Example).Concat(Example).ToList();
            var done = Feed(unpacker, broken);
            Assert.Equal(new[] { broken.Count - 1 }, done.Select((d, i) => d ? i : -1).Where(i => i >= 0));
        }

        [Fact]
        public void PackRefusesHeaderWithTopBitSet()
        {
            var pack = new List<byte> { 0x80, 0x01 };
            Assert.False(new PackUnpack().PackData(ref pack));
            Assert.Equal(new byte[] { 0x80, 0x01 }, pack);
        }
    }
}
