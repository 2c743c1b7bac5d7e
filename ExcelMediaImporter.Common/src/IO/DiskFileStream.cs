using System.IO;

namespace ExcelMediaImporter.Common.IO
{
    /// <summary>
    /// A file on the local disk; the first write replaces the file, later writes append to it.
    /// </summary>
    public class DiskFileStream : IVersatileStream
    {
        private readonly string path;
        private FileStream writer;

        public DiskFileStream(string path)
        {
            this.path = path;
        }

        public Stream ReadContent()
        {
            return File.OpenRead(path);
        }

        public void WriteContent(byte[] content)
        {
            Write(content, 0, content.Length);
        }

        public void Write(byte[] content, int offset, int count)
        {
            if (writer == null)
            {
                writer = new FileStream(path, FileMode.Create, FileAccess.Write);
            }
            writer.Write(content, offset, count);
        }

        public void Dispose()
        {
            writer?.Dispose();
        }
    }
}
