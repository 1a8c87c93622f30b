/*
 * Checks PackUnpack from both ends: PackData rewrites a header-plus-data list in place into a
 * ten-byte frame, and UnPackData takes one byte at a time, returning true on the byte that
 * completes a valid frame, after which GetUnPackRslt holds the header and data.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace App.Tests
{
    public class PackUnpackTests
    {
        // The example in PackUnpack.cs: header 0x71 with data 0x80, 0x01.
        static readonly byte[] Example = { 0x71, 0x81, 0x80, 0x81, 0x80, 0x80, 0x80, 0x80, 0x80, 0xF3 };

        // The positions of the bytes that completed a packet.
        static List<int> Feed(PackUnpack unpacker, IEnumerable<byte> bytes)
        {
            return bytes.Select((b, i) => unpacker.UnPackData(b) ? i : -1).Where(i => i >= 0).ToList();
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

            // Header 0x42 and seven data bytes become ten, and only index 9 completes the packet.
            Assert.Equal(new[] { 9 }, Feed(unpacker, pack));
            Assert.Equal(data, unpacker.GetUnPackRslt().Take(8));
        }

        [Fact]
        public void UnpackRefusesBadChecksumAndBrokenPackets()
        {
            var unpacker = new PackUnpack();
            var bad = (byte[])Example.Clone();
            // Flipping one bit of the checksum byte is enough that no packet completes.
            bad[9] ^= 0x01;
            Assert.Empty(Feed(unpacker, bad));

            // A byte below 0x80 inside a packet drops it and starts the next packet.
            var broken = Example.Take(5).Concat(Example).Concat(Example).ToList();
            // Five stray bytes plus a full example end at index 14, and the second example ends at
            // 24.
            Assert.Equal(new[] { 14, broken.Count - 1 }, Feed(unpacker, broken));
        }

        [Fact]
        public void PackRefusesHeaderWithTopBitSet()
        {
            // Headers must stay below 0x80, the value the unpacker takes as a packet start; a
            // refused pack leaves the list as it was.
            var pack = new List<byte> { 0x80, 0x01 };
            Assert.False(new PackUnpack().PackData(ref pack));
            Assert.Equal(new byte[] { 0x80, 0x01 }, pack);
        }
    }
}
