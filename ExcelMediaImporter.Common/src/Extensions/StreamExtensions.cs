/*
 * Copies streams or reads them fully into memory. ReadAll rewinds a seekable stream and fills a
 * buffer of its Length through ReadExact. ReadExact loops because a single Read call may return
 * fewer bytes than were asked for.
 */
using System;
using System.IO;

namespace ExcelMediaImporter.Common.Extensions
{
    public static class StreamExtensions
    {
        public static MemoryStream ToMemoryStream(this Stream source)
        {
            var destination = new MemoryStream();
            source.CopyTo(destination);
            return destination;
        }

        public static byte[] ReadAll(this Stream stream)
        {
            if (stream.GetType().Name == "ConnectStream") // ConnectStream is a special case and does not support Length
            {
                throw new NotSupportedException("Stream must be seekable!!");
            }

            // Rewinds first so the whole stream is read wherever an earlier reader left the
            // position. Length then sets the buffer size.
            stream.Position = 0;
            var buffer = new byte[stream.Length];
            stream.ReadExact(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returns the number of bytes actually read. This equals count unless the stream ends
        /// early; for example, count 10 with only 6 bytes left returns 6.
        /// </summary>
        public static int ReadExact(this Stream stream, byte[] buffer, int offset, int count)
        {
            var totalReadSize = 0;
            while (totalReadSize < count)
            {
                var readSize = stream.Read(buffer, offset + totalReadSize, count - totalReadSize);
                if (readSize < 0)
                {
                    throw new ApplicationException("Read returned " + readSize);
                }
                if (readSize == 0)
                {
                    return totalReadSize;
                }

                totalReadSize += readSize;
            }

            return totalReadSize;
        }
    }
}
