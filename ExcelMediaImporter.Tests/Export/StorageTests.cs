using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using QuasaRo.Export.Core.Presets;
using QuasaRo.Export.Core.Storage;
using QuasaRo.Export.Core.v3_4;
using Xunit;

namespace ExcelMediaImporter.Tests.Export
{
    public class StorageTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static DataObject Item(int id, params string[] metadata) => new DataObject { DataObjectId = id, Name = "n" + id, AlbumId = 1, AlbumPath = "/A", MetaDatas = metadata.Select(m => new MetaData { Name = m, Value = m + id }).ToList() };

        private class Recorder : IMetadataFileStorage
        {
            public readonly List<List<string>> Rows = new List<List<string>>();
            public readonly List<string> Calls = new List<string>();
            public void SaveMetadataRow(List<string> row) => Rows.Add(row);
            public void SetHeaderRow(List<string> headings) => Rows.Insert(0, headings);
            public void SetColumnInfo(int startCol, int stopCol, int width, ColumnType type) => Calls.Add(startCol + "-" + stopCol + " " + type);
            public void SaveToFolder(string path) => Calls.Add(path);
        }

        [Fact]
        public void FileSystemMediaStorage_PlacesMetadataInFirstSeenColumns_AndGetMediaKeepsMediaExtensions()
        {
            var recorder = new Recorder();
            var storage = new FileSystemMediaStorage(_dir) { MetadataFileStorage = recorder };
            storage.Store(Item(1, "B"), "A\\n1");
            storage.Store(Item(2, "A", "B"), "A\\n2");
            storage.SaveToFolder(_dir);

            Assert.Equal(new[] { "ExportedPath", "B", "A" }, recorder.Rows[0].Skip(5));
            Assert.Equal(new[] { "1", "n1", "1", "/A", null, "A\\n1", "B1" }, recorder.Rows[1]);
            Assert.Equal(new[] { "2", "n2", "1", "/A", null, "A\\n2", "B2", "A2" }, recorder.Rows[2]);
            Assert.Equal(new[] { "7-8 Metadata", _dir }, recorder.Calls.Skip(6));

            Directory.CreateDirectory(Path.Combine(_dir, "x", "y"));
            foreach (var name in new[] { "a.JPG", "b.txt", "x/y/c.pdf", "x/d" })
            {
                File.WriteAllText(Path.Combine(_dir, name), "");
            }
            Exception error = null;
            var found = storage.GetMedia("", ref error).Select(m => m.PhysicalPath.Substring(_dir.Length + 1));
            Assert.Equal(new[] { "a.JPG", "x/y/c.pdf" }, found);
        }

        [Fact]
        public void CsvMetadataStorage_QuotesOnlyFieldsThatNeedIt()
        {
            var csv = new CsvMetadataStorage();
            csv.SetHeaderRow(new List<string> { "h" });
            csv.SaveMetadataRow(new List<string> { "plain", "a,b", "say \"hi\"", "two\nlines", null });
            csv.SaveToFolder(_dir);
            Assert.Equal("h\nplain,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",\n", File.ReadAllText(Path.Combine(_dir, "metadata.csv")).Replace("\r", ""));
        }

        [Fact]
        public void ExcelMetadataStorage_SavesRowsUnderTheHeader_WithColumnColours()
        {
            var excel = new ExcelMetadataStorage();
            excel.SaveMetadataRow(new List<string> { "1", "a" });
            excel.SaveMetadataRow(new List<string> { "2", "b" });
            excel.SetHeaderRow(new List<string> { "Id", "Title" });
            excel.SetColumnInfo(1, 1, 6, ColumnType.Readonly);
            excel.SetColumnInfo(2, 28, 19, ColumnType.Metadata);
            excel.SaveToFolder(_dir);

            using (var book = new ClosedXML.Excel.XLWorkbook(Path.Combine(_dir, "metadata.xlsx")))
            {
                var sheet = book.Worksheet(1);
                Assert.Equal("Id,Title,1,a,2,b", string.Join(",", sheet.Range("A1:B3").Cells().Select(c => c.GetString())));
                Assert.Equal(Color.FromArgb(169, 208, 142).ToArgb(), sheet.Cell("B1").Style.Fill.BackgroundColor.Color.ToArgb());
                Assert.Equal(Color.FromArgb(169, 208, 142).ToArgb(), sheet.Cell("AB1").Style.Fill.BackgroundColor.Color.ToArgb());
                Assert.Equal(19, sheet.Column(2).Width);
            }
        }

        [Fact]
        public void ExcelMetadataStorage_SavesTheHeaderAlone_WhenNoItemWasStored()
        {
            new FileSystemMediaStorage(_dir) { MetadataFileStorage = new ExcelMetadataStorage() }.SaveToFolder(_dir);

            using (var book = new ClosedXML.Excel.XLWorkbook(Path.Combine(_dir, "metadata.xlsx")))
            {
                Assert.Equal("DataObjectId,Name,AlbumId,AlbumPath,DateAdded,ExportedPath", string.Join(",", book.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString())));
            }
        }

        [Fact]
        public void Presets_Version0IsUpgradedAndWrittenBack_Version1LoadsUnchanged()
        {
            // Presets are read from "Presets\\" under the current directory.
            var name = Guid.NewGuid().ToString();
            var file = Path.Combine(Directory.CreateDirectory("Presets").FullName, name + ".json");
            try
            {
                File.WriteAllText(file, "{\"metadataSettings\":{\"headerColor\":\"Red\",\"cellColor\":\"Blue\",\"columns\":[{\"name\":\"Title\",\"metadataType\":\"Text\"}]}}");

                var upgraded = PresetDocumentFactory.LoadPreset<PresetDocumentV1>(name);
                Assert.Equal(Color.Red.ToArgb(), upgraded.ColorSettings.MetadataHeaderColor.ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), upgraded.ColorSettings.MetadataCellColor.ToArgb());
                Assert.Equal("Title", upgraded.MetadataSettings.Columns.Single().Name);
                var written = File.ReadAllText(file);
                Assert.Contains("\"version\": 1", written);
                var loaded = PresetDocumentFactory.LoadPreset<PresetDocumentV1>(name);
                Assert.Equal(written, Newtonsoft.Json.JsonConvert.SerializeObject(loaded, Newtonsoft.Json.Formatting.Indented));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ProgressReporterWrapper_ScalesIntoTheCalculatorsRange()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var seen = new List<int>();
            worker.ProgressChanged += (s, e) => seen.Add(e.ProgressPercentage);
            var wrapper = new ProgressReporterWrapper(worker, new ProgressCalculator(5, 100));
            wrapper.ReportProgress(0);
            wrapper.ReportProgress(50);
            wrapper.ReportProgress(100);
            Assert.Equal(new[] { 5, 52, 100 }, seen);
        }
    }
}
