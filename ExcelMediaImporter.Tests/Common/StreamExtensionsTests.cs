using System;
using System.IO;
using System.Linq;
using ExcelMediaImporter.Common.Extensions;
using Xunit;

namespace ExcelMediaImporter.Tests.Common
{
    public class StreamExtensionsTests
    {
        private class ShortReadStream : MemoryStream
        {
            public ShortReadStream(byte[] data) : base(data)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        [Fact]
        public void ReadsThroughShortReads()
        {
            var data = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            var stream = new ShortReadStream(data) { Position = 7 };
            Assert.Equal(data, stream.ReadAll());

            stream.Position = 2;
            var buffer = new byte[12];
            Assert.Equal(8, stream.ReadExact(buffer, 1, 11));
            Assert.Equal(new byte[] { 0 }.Concat(data.Skip(2)).Concat(new byte[3]), buffer);
        }
    }
}
