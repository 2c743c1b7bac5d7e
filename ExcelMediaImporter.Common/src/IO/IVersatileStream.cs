using System;
using System.IO;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// Stream object that you can use for reading/writing files in your system and inside the remote device (locally or remote server)
    /// </summary>
    public interface IVersatileStream : IDisposable
    {
        /// <summary>
        /// Reads current file content as a Stream
        /// </summary>
        Stream ReadContent();
        /// <summary>
        /// Writes buffer to the current file
        /// </summary>
        void WriteContent(byte[] content);
        /// <summary>
        /// Writes buffer to the current file (partially)
        /// </summary>
        void Write(byte[] content, int offset, int count);
    }
}
