using System;
using System.IO;
using ExcelMediaImporter.Common.Extensions;
using ExcelMediaImporter.Common.IO;
using Xunit;

namespace ExcelMediaImporter.Tests.IO
{
    /// <summary>
    /// Needs the loopback servers of .ci/servers (user emitest, password emitest).
    /// </summary>
    public class MediaIOTests
    {
        private static string NewName()
        {
            return "emi-io-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void Disk()
        {
            var root = Path.Combine(Path.GetTempPath(), NewName());
            Assert.Equal(Path.Combine(root, "a.jpg"), MediaPath.Combine(root, "a.jpg"));
            RoundTrip(root);
        }

        [Fact]
        public void Ftp()
        {
            Assert.Equal("ftp://u:p@127.0.0.1:2121/out/a.jpg", MediaPath.Combine("ftp://u:p@127.0.0.1:2121/out/", "a.jpg"));
            RoundTrip("ftp://emitest:emitest@127.0.0.1:2121/" + NewName());
        }

        [Fact]
        public void Sftp()
        {
            RoundTrip("sftp://emitest:emitest@127.0.0.1:2222/" + NewName());
        }

        /// <summary>
        /// Writes root/vault/1/a.jpg in two writes, as the export job does, reads it back and deletes root.
        /// </summary>
        private static void RoundTrip(string root)
        {
            var folder = MediaPath.Combine(MediaPath.Combine(root, "vault"), "1");
            var file = MediaPath.Combine(folder, "a.jpg");
            Assert.False(MediaDirectory.Exists(root));
            MediaDirectory.CreateDirectory(folder);
            Assert.True(MediaDirectory.Exists(folder));
            Assert.False(MediaDirectory.HasContents(folder));
            Assert.False(MediaFile.Exists(file));

            using (var stream = MediaStream.CreateVersatileStream(file))
            {
                stream.WriteContent(new byte[] { 1, 2, 3 });
                stream.Write(new byte[] { 9, 4, 5, 9 }, 1, 2);
            }
            Assert.True(MediaFile.Exists(file));
            Assert.True(MediaDirectory.HasContents(folder));
            using (var stream = MediaStream.CreateVersatileStream(file))
            using (var content = stream.ReadContent())
            {
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, content.ToMemoryStream().ToArray());
            }

            MediaDirectory.Delete(root, true);
            Assert.False(MediaDirectory.Exists(root));
        }
    }
}
