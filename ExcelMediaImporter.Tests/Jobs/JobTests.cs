/*
 * Runs the importer's jobs end to end against a real server process that ServerFixture starts once
 * for this test class and removes when the class is done. The fixture picks a free loopback port,
 * starts the server with its seed file, waits until it accepts connections and then points the
 * shared LoginModel at it. Each test builds .xlsx sheets and PNG files in its own temp folder and
 * runs a job through Prepare and then Start. It checks the outcome by querying the media service
 * and reading what the fixture captured: log events from its MemoryAppender and the server's
 * output lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ExcelMediaImporter.Common.Excel;
using ExcelMediaImporter.Common.Jobs;
using ExcelMediaImporter.Excel;
using ExcelMediaImporter.Jobs;
using log4net.Appender;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core.Models;
using Xunit;

namespace ExcelMediaImporter.Tests.Jobs
{
    /// <summary>
    /// Starts the server stand-in with its sample seed on a free loopback port and logs in to it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly MemoryAppender Log = new MemoryAppender();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly Process _server;

        public ServerFixture()
        {
            log4net.Config.BasicConfigurator.Configure(Log);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // that the server can bind that port itself.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Standard output must be redirected for BeginOutputReadLine to work, and
            // UseShellExecute must be false for that redirection.
            _server = Process.Start(new ProcessStartInfo("mono", $"QuasaRoServer.exe http://127.0.0.1:{port}/ seed.json") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Data is null when the output stream closes, so it is stored as an empty string.
            _server.OutputDataReceived += (sender, args) => Requests.Enqueue(args.Data ?? "");
            _server.BeginOutputReadLine();
            // Polls for at most about 10 s (100 tries, 100 ms apart). If the server never answers,
            // the constructor still returns, and the tests then fail on their first call.
            for (var i = 0; i < 100 && !Connects(port); i++)
            {
                Thread.Sleep(100);
            }
            LoginModel.Instance.ApiUrl = $"http://127.0.0.1:{port}/apiv2/";
            LoginModel.Instance.ClientIdentity = "importer";
            LoginModel.Instance.ClientPassword = "secret";
        }

        private static bool Connects(int port)
        {
            try
            {
                // A successful connect only shows that something listens on the port; the client
                // is closed straight away.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public class JobTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fixture;
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Field initializers run before the constructor body, but xUnit builds the fixture before
        /// this class. By then LoginModel already points at the started server.
        /// </summary>
        private readonly IMediaService _media = LoginModel.Instance.GetOrCreateClient().CreateChannel<IMediaService>();

        public JobTests(ServerFixture fixture)
        {
            _fixture = fixture;
            // One fixture serves all tests of the class, so its log is cleared for each test
            // instance that xUnit creates.
            fixture.Log.Clear();
        }

        /// <summary>
        /// Each string array becomes one row of the first worksheet, starting at row 1. Each call
        /// writes a new file with a fresh GUID name.
        /// </summary>
        private string Sheet(params string[][] rows)
        {
            var path = Path.Combine(_dir, Guid.NewGuid() + ".xlsx");
            using (var workbook = new ExcelWorkbook(null))
            {
                for (var r = 0; r < rows.Length; r++)
                {
                    workbook.GetWorksheet(1).SetRow(r + 1, rows[r]);
                }
                workbook.SaveAs(path);
            }
            return path;
        }

        /// <summary>
        /// Writes a blank 40×30 PNG. Calling it again with the same name overwrites the earlier
        /// file.
        /// </summary>
        private string Png(string name)
        {
            var path = Path.Combine(_dir, name);
            using (var bitmap = new Bitmap(40, 30))
            {
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        private MediaItem Upload(string vault)
        {
            // "Archive" maps to vault id 1 and any other name to 2. The import test confirms this
            // pairing: the Archive row gets VaultId 1 and the Web row gets 2.
            return _media.Upload("pic.png", File.ReadAllBytes(Png("pic.png")), vault == "Archive" ? 1 : 2);
        }

        private MediaItem Find(int id)
        {
            var query = new MediaItemQuery();
            query.Filter.Id.Add(id);
            query.Populate.Categories = true;
            query.Populate.Metadata.Add(new MetadataQuery { Filter = { IsNull = false } });
            // Single throws unless the server returns exactly one item for the id. Only metadata
            // with a non-null value is filled in.
            return _media.Find(query).Single();
        }

        private string[] Logged(string level)
        {
            // Other test classes log through the same appender at the same time.
            return _fixture.Log.GetEvents().Where(e => e.Level.Name == level && !e.LoggerName.StartsWith("QuasaRo.Export"))
                .Select(e => e.RenderedMessage).ToArray();
        }

        private void Run(IJob job)
        {
            Assert.True(job.Prepare());
            // Start runs on a pool thread, so a hanging job fails the test after 60 s instead of
            // stalling the whole run.
            Assert.True(Task.Run(job.Start).Wait(60000), "Start has not returned within 60 s");
        }

        private string ImportSheet()
        {
            // A header row plus two data rows; the sheet's first empty row is row 4.
            return Sheet(new[] { "Media Path", "Vault", "Categories", "Title" },
                new[] { Png("first.png"), "Archive", "Nature, Trips", "First" },
                new[] { Png("second.png"), "Web", "", "Second" });
        }

        [Fact]
        public void ImportMedia_UploadsFilesWithNameVaultCategoriesAndMetadata()
        {
            // The test expects the next two uploads to get ids before+1 and before+2. That holds
            // only if existing ids run from 1 to the item count with no gaps.
            var before = _media.Find(new MediaItemQuery()).Count;
            Run(new ImportMediaJob { InputFile = ImportSheet(), MaxNoOfItems = 10 });

            var first = Find(before + 1);
            // The Categories cell "Nature, Trips" becomes two categories with trimmed names, and
            // the Title column becomes the item's only non-null metadata value.
            Assert.Equal(new object[] { "first.png", 1, "Nature,Trips", "First" },
                new object[] { first.Name, first.VaultId, string.Join(",", first.Categories.Select(c => c.Name)), first.Metadata.Single().Value });
            var second = Find(before + 2);
            // An empty Categories cell leaves the item with no categories.
            Assert.Equal(new object[] { "second.png", 2, 0 }, new object[] { second.Name, second.VaultId, second.Categories.Count });
            Assert.Empty(Logged("ERROR"));
            // The blank row 4 after the data is reported as a warning, not an error.
            Assert.Contains(Logged("WARN"), m => m.StartsWith("Failed parsing import row 4."));
        }

        [Fact]
        public void ExcelParser_ReadsTheImportSheetUpToItsBlankRows()
        {
            var jobs = ExcelParser.GetImportJobInfo(ImportSheet(), 10).ImportJobList;
            // The parser keeps the Categories cell as raw text, space after the comma included,
            // and returns only the two rows before the blank ones.
            Assert.Equal(new[] { "first.png|Archive|Nature, Trips", "second.png|Web|" },
                jobs.Select(j => Path.GetFileName(j.MediaPath) + "|" + j.VaultName + "|" + j.Categories));
        }

        [Fact]
        public void ImportMetadata_SavesRows_AndLogsTheMissingMandatoryNames()
        {
            var kept = Upload("Archive");
            var missing = Upload("Archive");
            // The second row has an empty Title and Categories, but the warning names only Title.
            // The job leaves that item unsaved, so it keeps its uploaded name "pic.png".
            Run(new ImportMetadataJob
            {
                InputFile = Sheet(new[] { "Id", "Name", "Vault", "Categories", "Title", "Description" },
                    new[] { kept.Id.ToString(), "Renamed", "Archive", "People", "T1", "D1" },
                    new[] { missing.Id.ToString(), "Other", "Archive", "", "", "D2" })
            });

            var saved = Find(kept.Id);
            // Metadata values are expected in column order: Title, then Description.
            Assert.Equal("Renamed|People|T1,D1", saved.Name + "|" + saved.Categories.Single().Name + "|" + string.Join(",", saved.Metadata.Select(m => m.Value)));
            Assert.Equal("pic.png", Find(missing.Id).Name);
            Assert.Contains(Logged("WARN"), m => m.Contains("with id " + missing.Id) && m.EndsWith("missing values: Title"));
        }

        [Fact]
        public void Export_WritesEachRowOfAFullPageOnceAsJpegUnderVaultAndIdFolders()
        {
            var job = new ExportOriginalFilesJob { OutputDirectory = Path.Combine(_dir, "out") };
            // Exactly one full page of items (job.PageSize), so the check covers every row of a
            // page and that each row is written only once.
            var items = Enumerable.Range(0, job.PageSize).Select(n => Upload("Web")).ToArray();
            // Row 1 is a title line and row 2 holds the headers, so data starts at row 3.
            job.InputFile = Sheet(new[] { new[] { "Media export" }, new[] { "Id", "Name", "Vault" } }
                .Concat(items.Select(item => new[] { item.Id.ToString(), "pic" + item.Id, "Web" })).ToArray());
            Run(job);

            foreach (var item in items)
            {
                var written = File.ReadAllBytes(Path.Combine(job.OutputDirectory, "Web", item.Id.ToString(), "pic" + item.Id + ".jpg"));
                // 0xFF 0xD8 is the JPEG start-of-image marker. The PNG uploads must therefore come
                // out as JPEG files.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, written.Take(2));
            }
            Assert.Empty(Logged("ERROR"));
            // None of the server's output lines may mention IVAuthorization.
            Assert.DoesNotContain(_fixture.Requests, r => r.Contains("IVAuthorization"));
        }

        [Fact]
        public void Export_LogsABadRow_AndEndsPastAnIdTheServerLacks()
        {
            var item = Upload("Web");
            var job = new ExportOriginalFilesJob { OutputDirectory = Path.Combine(_dir, "out") };
            // Row 3 has the non-numeric id "x" and row 5 has an id that the seed lacks. Only row 4
            // should produce a file.
            job.InputFile = Sheet(new[] { "Media export" }, new[] { "Id", "Name", "Vault" }, new[] { "x", "bad", "Web" },
                new[] { item.Id.ToString(), "pic", "Web" }, new[] { "999999", "gone", "Web" });
            Run(job);

            Assert.True(File.Exists(Path.Combine(job.OutputDirectory, "Web", item.Id.ToString(), "pic.jpg")));
            Assert.Contains(Logged("WARN"), m => m.StartsWith("Failed parsing export row 3."));
            // The unknown id 999999 must give this exact warning text.
            Assert.Contains("Cannot find target filename in job for media 999999", Logged("WARN"));
        }

        [Fact]
        public void RunTests_ReadsTheThumbnails()
        {
            var item = Upload("Archive");
            Run(new RunTestsJob { MediaItemId = item.Id });

            // The job's debug log must show a successful response with JPEG content.
            Assert.Contains(Logged("DEBUG"), m => m.StartsWith("Response: OK, Content-Type:image/jpeg"));
            Assert.Empty(Logged("ERROR"));
        }

        [Fact]
        public void JobEngine_RefusesASecondJob_AndLogsAMissingInputFile()
        {
            var release = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            var completed = 0;
            EventHandler<EventArgs> onCompleted = (sender, args) => completed++;
            JobEngine.Instance.JobCompleted += onCompleted;
            // The first run blocks until release is set, which keeps the engine busy for the
            // second run.
            JobEngine.Instance.Run(new BlockingJob { Release = release }, () => done.Set());
            JobEngine.Instance.Run(new ImportMediaJob { InputFile = Path.Combine(_dir, "sheet.xlsx") });
            // The refused run raises no JobCompleted. The count is 0 while the first job blocks
            // and 1 once it ends.
            Assert.Equal(0, completed);
            release.Set();
            Assert.True(done.WaitOne(10000));
            JobEngine.Instance.JobCompleted -= onCompleted;
            Assert.Equal(1, completed);
            Assert.Contains(Logged("ERROR"), m => m.Contains("already processing"));

            done.Reset();
            // sheet.xlsx is never created in the temp folder. The engine logs the job's failure
            // and still calls the completion callback that sets done.
            JobEngine.Instance.Run(new ImportMediaJob { InputFile = Path.Combine(_dir, "sheet.xlsx") }, () => done.Set());
            Assert.True(done.WaitOne(10000));
            Assert.Contains(Logged("ERROR"), m => m.StartsWith("Error running job ImportMediaJob") && m.Contains("File does not exists"));
        }

        private class BlockingJob : IJob
        {
            /// <summary>
            /// Start waits on this event, so the job stays running until the test sets it; Prepare
            /// always succeeds.
            /// </summary>
            public ManualResetEvent Release;

            public void Start()
            {
                Release.WaitOne();
            }

            public bool Prepare()
            {
                return true;
            }
        }
    }
}
