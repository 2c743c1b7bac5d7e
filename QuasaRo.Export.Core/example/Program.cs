/*
 * Command-line export: it checks for three arguments, lets the user pick an album in a dialog, and
 * then runs the export on a BackgroundWorker behind a progress window. The worker exports into a
 * file-system storage with Excel or CSV metadata and saves it to the output folder. Progress and
 * errors come back through the worker's events. The exit code is 0 on success, 1 on cancel or
 * error, and 2 on bad usage.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QuasaRo.Export.Core.Storage;
using QuasaRo.Export.Core.v3_4;
using QuasaRo.Export.Core.v3_4.Ui;

namespace QuasaRo.Export.Example
{
    /// <summary>
    /// Exports a QuasaRo 3 database: pick an album (none picked exports all), then the files are
    /// copied under their album paths into the output folder with a metadata sheet beside them.
    /// Usage: QuasaRo.Export.Example.exe CONNECTIONSTRING MEDIAFOLDER OUTPUTFOLDER
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WinForms dialogs need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: QuasaRo.Export.Example.exe CONNECTIONSTRING MEDIAFOLDER OUTPUTFOLDER");
                return 2;
            }
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();

            Album album;
            using (var dialog = new Form { Text = "QuasaRo 3 export: select an album", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
            {
                var selector = new AlbumSelector();
                dialog.Controls.Add(selector);
                selector.ConnectionString = args[0];
                // Any result other than OK, such as closing the window, ends with exit code 1
                // before any export.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return 1;
                }
                album = selector.SelectedAlbum;
            }

            var progressForm = new Form { Text = "Exporting " + (album == null ? "all albums" : album.Path), ClientSize = new Size(400, 30) };
            var progressBar = new ProgressBar { Dock = DockStyle.Fill };
            progressForm.Controls.Add(progressBar);
            // Set on completion, which runs on the UI thread, and read once Application.Run has
            // returned.
            var failed = false;
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (sender, e) =>
            {
                var storage = new FileSystemMediaStorage(args[2]) { ExportFiles = true };
                storage.MetadataFileStorage = ExcelMetadataStorage.IsEnabled ? (IMetadataFileStorage)new ExcelMetadataStorage() : new CsvMetadataStorage();
                var exporter = new QuasaRoExporter(args[0], args[1], album) { ProgressReporter = new ProgressReporterWrapper(worker) };
                exporter.Export(null, storage);
                storage.SaveToFolder(args[2]);
            };
            worker.ProgressChanged += (sender, e) => progressBar.Value = e.ProgressPercentage;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    failed = true;
                    MessageBox.Show(e.Error.Message, "Export failed");
                }
                // Closing the progress form ends Application.Run, so Main returns only after the
                // worker has finished, whether it succeeded or failed.
                progressForm.Close();
            };
            // Starting the worker from Shown, inside Application.Run, makes ProgressChanged and
            // RunWorkerCompleted run on the UI thread, so they can touch the bar and the form
            // directly.
            progressForm.Shown += (sender, e) => worker.RunWorkerAsync();
            Application.Run(progressForm);
            return failed ? 1 : 0;
        }
    }
}
