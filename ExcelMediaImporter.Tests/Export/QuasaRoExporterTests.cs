using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net.Appender;
using Npgsql;
using QuasaRo.ContentTransfer.Common.Storage;
using QuasaRo.Export.Core.Storage;
using QuasaRo.Export.Core.v3_4;
using Xunit;

namespace ExcelMediaImporter.Tests.Export
{
    // Needs the PostgreSQL cluster that .ci/servers starts on 127.0.0.1:55432.
    public class QuasaRoExporterTests
    {
        private const string Server = "Host=127.0.0.1;Port=55432;Username=postgres;Database=";

        private static void Exec(NpgsqlConnection connection, string sql, params object[] values)
        {
            using (var cmd = new NpgsqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("p" + i, values[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }

        private static string CreateDatabase()
        {
            NpgsqlConnection.ClearAllPools();
            using (var connection = new NpgsqlConnection(Server + "postgres"))
            {
                connection.Open();
                Exec(connection, "DROP DATABASE IF EXISTS quasaro3_tests WITH (FORCE)");
                Exec(connection, "CREATE DATABASE quasaro3_tests");
            }
            using (var connection = new NpgsqlConnection(Server + "quasaro3_tests"))
            {
                connection.Open();
                Exec(connection, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quasaro3.sql")));
                Exec(connection, "insert into dbo.IS_Albums values (@p0, @p1, NULL)", 1, "Root");
                Exec(connection, "insert into dbo.IS_Albums values (@p0, @p1, @p2)", 2, "Sub", 1);
                Exec(connection, "insert into dbo.IS_Albums values (@p0, @p1, @p2)", 3, "Deep", 2);
                foreach (var row in new[] { new object[] { 10, 2, "a.jpg", "2020\\a.jpg" }, new object[] { 11, 3, "b.jpg", "b.jpg" }, new object[] { 12, 2, "gone.jpg", "gone.jpg" } })
                {
                    Exec(connection, "insert into dbo.IS_DataObjects values (@p0, @p1, @p2, @p3, @p4)", row[0], row[1], row[2], row[3], new DateTime(2020, 1, 2));
                }
                Exec(connection, "insert into dbo.IS_MetaData values (@p0, @p1), (@p2, @p3)", 1, "Title", 2, "Credit");
                Exec(connection, "insert into dbo.IS_MetaDataLinkDataObjects values (@p0, @p1, @p2), (@p3, @p4, @p5)", 10, 1, "Sunset", 11, 2, "Ann");
            }
            return Server + "quasaro3_tests";
        }

        [Fact]
        public void Export_CopiesFilesUnderAlbumPaths_WritesMetadata_AndGoesOnPastAMissingFile()
        {
            var connectionString = CreateDatabase();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var media = Directory.CreateDirectory(Path.Combine(dir, "media", "2020")).Parent.FullName;
            File.WriteAllText(Path.Combine(media, "2020", "a.jpg"), "a");
            File.WriteAllText(Path.Combine(media, "b.jpg"), "b");
            var log = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);

            var all = Path.Combine(dir, "all");
            var storage = new FileSystemMediaStorage(all) { ExportFiles = true, MetadataFileStorage = new CsvMetadataStorage() };
            new QuasaRoExporter(connectionString, media).Export(null, storage);
            storage.SaveToFolder(all);

            Assert.Equal("a", File.ReadAllText(Path.Combine(all, "Root", "Sub", "a.jpg")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(all, "Root", "Sub", "Deep", "b.jpg")));
            Assert.Contains(log.GetEvents(), e => e.Level == log4net.Core.Level.Error && e.RenderedMessage.Contains("dataobject:12"));
            var lines = File.ReadAllLines(Path.Combine(all, "metadata.csv"));
            Assert.Equal("DataObjectId,Name,AlbumId,AlbumPath,DateAdded,ExportedPath,Title,Credit", lines[0]);
            Assert.Equal(3, lines.Length);
            Assert.Matches("^10,a.jpg,2,/Root/Sub,[^,]+,[^,]+,Sunset$", lines.Single(l => l.StartsWith("10,")));
            Assert.Matches("^11,b.jpg,3,/Root/Sub/Deep,[^,]+,[^,]+,,Ann$", lines.Single(l => l.StartsWith("11,")));

            var one = Path.Combine(dir, "one");
            var data = new DataRecorder();
            new QuasaRoExporter(connectionString, media, new Album { AlbumId = 3, Path = "/Root/Sub/Deep" }).Export(data, new FileSystemMediaStorage(one) { ExportFiles = true });
            Assert.Equal(new[] { Path.Combine(one, "Root", "Sub", "Deep", "b.jpg") }, Directory.GetFiles(one, "*", SearchOption.AllDirectories));
            Assert.Equal("11 /Root/Sub/Deep Credit=Ann", string.Join(";", data.Stored.Select(d => d.DataObjectId + " " + d.AlbumPath + " " + string.Join(",", d.MetaDatas.Select(m => m.Name + "=" + m.Value)))));
            Directory.Delete(dir, true);
        }

        private class DataRecorder : IMediaDataStorage
        {
            public List<DataObject> Stored;
            public void Store(IMediaData data, string location) => Stored = (List<DataObject>)data;
        }

        [Fact]
        public void AlbumSelector_ShowsTheAlbumTreeOnce_WhenTheConnectionStringIsSetAgain()
        {
            var connectionString = CreateDatabase();
            using (var selector = new QuasaRo.Export.Core.v3_4.Ui.AlbumSelector())
            {
                selector.ConnectionString = connectionString;
                selector.ConnectionString = connectionString;
                var root = selector.Controls.OfType<System.Windows.Forms.TreeView>().Single().Nodes.Cast<System.Windows.Forms.TreeNode>().Single();
                Assert.Equal("Root/Sub/Deep", root.Text + "/" + root.Nodes[0].Text + "/" + root.Nodes[0].Nodes[0].Text);
            }
        }
    }
}
