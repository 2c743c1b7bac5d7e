/*
 * Exports the media listed in an Excel sheet from the media service into a directory, one file per
 * sheet row. Prepare runs before Start and decides whether the output directory is created,
 * cleared or overwritten, and sets ForceOverwrite to match. Start reads the sheet rows into
 * ExportJob entries. DownloadJobs then loads the media in batches, picks a URL and a target file
 * name for each job and calls ExportMediaFile, which falls back to ExportMediaFileInChunks when a
 * socket error occurs. ValidateJobs then checks that each job's file exists, using the same
 * CalculateDestinationPath rules as the download and retry code.
 */
using ExcelMediaImporter.Common;
using ExcelMediaImporter.Common.Excel;
using ExcelMediaImporter.Common.Extensions;
using ExcelMediaImporter.Common.IO;
using ExcelMediaImporter.Common.Jobs;
using QuasaRo.Client.Query;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Export.Core.Presets;
using QuasaRo.Import.Core;
using QuasaRo.Import.Core.Models;
using log4net;
using Microsoft.Office.Interop.Excel;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExcelMediaImporter.Jobs
{
    public class ExportOriginalFilesJob : IJob
    {
        public int PageSize = 10;
        public int PageStart = 1;
        /// <summary>
        /// Zero means no page limit; any other value ends the outer download loop once that many
        /// pages have passed.
        /// </summary>
        public int PagesToGet = 0;
        
        public string InputFile { get; set; }
        public string OutputDirectory { get; set; }
        /// <summary>
        /// Prepare resets this to false and sets it to true only when the user keeps a non-empty
        /// output directory; when true, files that already exist are downloaded again and
        /// overwritten.
        /// </summary>
        public bool ForceOverwrite { get; set; }
        /// <summary>
        /// DownloadJobs writes back to this property: null becomes a JPEG format carrying all
        /// metadata, and a format named Original becomes null so that original URLs are used.
        /// </summary>
        public MediaFormatBase Format { get; set; }

        private static readonly ILog Log =
                LogManager.GetLogger(typeof(ExportOriginalFilesJob));

        /// <summary>
        /// Created in Start and read by every path calculation through its preset's export type, so
        /// the download and validation helpers depend on Start having built it first.
        /// </summary>
        private ExportJobInfo jobInfo { get; set; }

        /// <summary>
        /// The user is asked only when the directory already exists and has contents: Yes deletes
        /// and recreates it, No keeps it and turns on overwriting, and Cancel makes Prepare return
        /// false.
        /// </summary>
        public bool Prepare()
        {
            //set force override
            ForceOverwrite = false;
            //Create/clear export folder
            if (!MediaDirectory.Exists(OutputDirectory))
            {
                MediaDirectory.CreateDirectory(OutputDirectory);
            }
            else
            {
               if(MediaDirectory.HasContents(OutputDirectory))
                {
                    var clearDir = MessageBox.Show("The output directory " + OutputDirectory + " is not empty. Do you want to clear it? If not, all content may be overwritten.",
                        "Output directory not empty", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if(clearDir == DialogResult.Yes)
                    {
                        // The recursive delete followed by a recreate leaves an empty directory,
                        // so no old file stops a download later on.
                        MediaDirectory.Delete(OutputDirectory, true);
                        MediaDirectory.CreateDirectory(OutputDirectory);
                    }
                    else if(clearDir == DialogResult.No)
                    {
                        ForceOverwrite = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        public void Start()
        {
            Log.Debug("Starting Original file export job");

            if (!MediaFile.Exists(InputFile)) { throw new FileNotFoundException("File does not exists", InputFile); }

            //load in excel sheet
            using (ExcelWorkbook excelWorkbook = new ExcelWorkbook(InputFile))
            {
                // A fresh job info on every Start keeps rows from an earlier run out of this one.
                jobInfo = new ExportJobInfo();
                jobInfo.MaxNumberOfMedia = int.MaxValue;

                Worksheet worksheet;
                //Open sheet
                try
                {
                    // If the workbook has no Export sheet the lookup throws, and the first sheet
                    // is used instead.
                    worksheet = excelWorkbook.GetWorksheet("Export");
                }
                catch (Exception)
                {
                    worksheet = excelWorkbook.GetWorksheet(1);
                }
                

                if (worksheet == null) { throw new Exception("Could not open sheet from workbook!"); }

                //Find Last Row nr in sheet
                int lastRow = worksheet.Cells.Find(
                "*",
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                Microsoft.Office.Interop.Excel.XlSearchOrder.xlByRows,
                Microsoft.Office.Interop.Excel.XlSearchDirection.xlPrevious,
                false,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value).Row;
                //Find last column nr in sheet
                int lastColumn = worksheet.Cells.Find(
                "*",
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                Type.Missing,
                Microsoft.Office.Interop.Excel.XlSearchOrder.xlByColumns,
                Microsoft.Office.Interop.Excel.XlSearchDirection.xlPrevious,
                false,
                Type.Missing,
                Type.Missing).Column;

                //Find header row, return everything from there to last row cells
                var importHeaderRow = worksheet.FindString("Id").GetCell(CellTarget.Below, pos: 1);
                // Searching for any value backwards, first by rows and then by columns, gives the
                // last used row and the last used column; for example, row 40 and column 8 make
                // this corner cell H40.
                Range last = (Range)worksheet.Cells[lastRow, lastColumn];
                // The range starts one row below the cell holding Id, so the header row is never
                // parsed as a job.
                Range range = worksheet.Range[importHeaderRow, last];

                var exportedMediaNameCell = worksheet.FindString("ExportedMediaName");
                // Minus one is passed to each ExportJob when the sheet has no ExportedMediaName
                // header.
                int exportedMediaNameColumn = exportedMediaNameCell == null ? -1 : exportedMediaNameCell.GetCell(CellTarget.Above, pos: 1).Column;

                // The counter is never reset, so parsing stops at the sixth failed row in total,
                // not the sixth failure in a row; jobs parsed before that point are kept.
                int rowsInError = 0;
                foreach (Range row in range.Rows)
                {
                    try
                    {
                        jobInfo.ExportJobList.Add(new ExportJob(row, exportedMediaNameColumn));
                    } catch (Exception ex) 
                    {
                        Log.Warn(string.Format("Failed parsing export row {0}. {1}", row.Row, ex.Message));
                        rowsInError++;
                        if (rowsInError > 5)
                        {
                            break;
                        }
                    }
                }
            }

            // The workbook has already been disposed at this point, so Excel is not held open
            // during the network work.
            DownloadJobs(jobInfo.ExportJobList);

            ValidateJobs(jobInfo.ExportJobList);
        }

        private void DownloadJobs(IList<ExportJob> jobs)
        {
            // One connection serves the whole run; the publish identifier is set on its client
            // before the service channel is created.
            var connection = new Iv4Connection(LoginModel.Instance);
            connection.Open();
            connection.Client.PublishIdentifier = "Valnomex ExportTool";

            var mediaService = connection.Client.CreateChannel<IMediaService>();

            int pageNo = 0;

            List<WebMedia> webMedias = null;
            while (true)
            {
                MainForm.CheckPauseResumeState();

                // This check runs at the top of each outer pass and rewrites Format itself, so the
                // choice of rendered or original URLs is fixed before any batch starts.
                if (Format == null)
                {
                    var webMediaFormat = new WebMediaFormat { MediaFormatOutputType = MediaFormatOutputTypes.jpeg };
                    webMediaFormat.Effects.Add(new ExportMetadataEffect(ExportMetadataTypes.all));
                    Format = webMediaFormat;
                }
                else if (Format.Name == "Original")
                {
                    Format = null;
                }
                int i = 0;
                // Jobs are handled 500 at a time: with 1200 jobs the batches start at 0, 500 and
                // 1000 and hold 500, 500 and 200 ids.
                int batchSize = 500;
                int miniBatch = 1;

                int count = jobs.Count;
                while (i < count)
                {
                    // Ids are taken in job order, so batch boundaries follow the order of the
                    // sheet rows.
                    var mediaList = connection.Client.Load<Media>(jobs.Select(j => j.MediaId).Skip(i).Take(batchSize)).ToList();

                    Log.Info("******************");
                    Log.Info(string.Format("Running mini batch #{0} on {1} items", miniBatch, mediaList.Count));
                    Log.Info("******************");

                    //check if format and load rendered url's
                    if (Format != null)
                    {
                        // Rendered URLs are loaded for the same ids in the chosen format; when
                        // Format is null this list is never assigned and stays null.
                        webMedias =
                        connection.Client.Load<WebMedia>(jobs.Select(j => j.MediaId).Skip(i).Take(batchSize))
                        .UseFormat(Format).ToList();
                    }

                    //loop over media
                    int currentProgress = 0;
                    foreach (Media media in mediaList)
                    {
                        MainForm.CheckPauseResumeState();
                        currentProgress++;
                        // Progress counts across batches, so the third item of the second batch
                        // shows as 503 of the total.
                        SystemTrayModel.InformUser(string.Format("Processing asset {0} out of {1}...", i + currentProgress, count));

                        var mediaUrl = media.Url;
                        // Only images use the rendered URL; other content types, and images with
                        // no matching rendered entry, keep the original media URL.
                        if (media.ContentType.StartsWith("image/"))
                        {
                            mediaUrl = webMedias?.FirstOrDefault(wm => wm.Id == media.Id)?.Url ?? mediaUrl;
                        }
                        // When several jobs share a media id, only the first of them gets the file
                        // name and the path.
                        var job = jobs.FirstOrDefault(j => j.MediaId == media.Id);
                        var destinationPath = CalculateDestinationPath(job, jobInfo.Preset.ExportType);
                        // The file name is stored on the job so that ExportMediaFile, the chunked
                        // retry and ValidateJobs all use the same name.
                        job.TargetFileName = CalculateFileName(job, mediaUrl);

                        bool fileExists = false;
                        var fileToCheck = MediaPath.Combine(destinationPath, job.TargetFileName);
                       try
                        {
                            fileExists = MediaFile.Exists(fileToCheck);
                        }
                        catch (AggregateException)
                        {
                            // An AggregateException from the existence check skips this media
                            // without downloading it.
                            Log.Error("Propable naming conflict '" + job.TargetFileName + "'!! aborting...");
                            continue;
                        }
                        catch (SshConnectionException sce)
                        {
                            //wait for the SSH client to reconnect
                            var tries = 10;
                            // Polls the connection every 5 seconds for at most 10 tries, about 50
                            // seconds in all; if it is still down the media is skipped, otherwise
                            // the existence check runs once more.
                            while (tries > 0 && !MediaFile.sclient.IsConnected)
                            {
                                Task.Delay(5000).Wait();
                                tries--;
                                if (tries < 1)
                                {
                                    Log.Error(string.Format("SSH Connection problem - {0} ({1}).", media.Id, media.Name), sce);
                                    break;
                                }
                                Log.Info("SSH Reconnecting...");
                            }
                            if (tries < 1)
                            {
                                continue;
                            }
                            fileExists = MediaFile.Exists(fileToCheck);
                        }
                        // An existing file is replaced only when ForceOverwrite is on; otherwise
                        // it is kept as it is.
                        if (ForceOverwrite || !fileExists)
                        {
                            Log.Info(string.Format("Downloading media {0} ({1}), url: {2}", media.Id, media.Name, mediaUrl));

                            try
                            {
                                ExportMediaFile(mediaUrl, job);
                            }
                            catch (DirectoryNotFoundException)
                            {
                                Log.Error("Propable naming conflict (#2) '" + job.TargetFileName + "'!! aborting...");
                            }

                        }
                    }
                    i += batchSize;
                    miniBatch++;
                }

                if (i >= count)
                {
                    break;
                }

                // The page counter advances only when a page limit is set.
                if(PagesToGet != 0 && (++pageNo >= PagesToGet))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Only logs: each missing file is reported per job, and nothing is downloaded again.
        /// </summary>
        private void ValidateJobs(IList<ExportJob> jobs)
        {

            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                var destinationPath = CalculateDestinationPath(job, jobInfo.Preset.ExportType);

                // A job gets a file name only when DownloadJobs matched it to a loaded media item,
                // so without one there is no path to check.
                if (string.IsNullOrEmpty(job.TargetFileName))
                {
                    Log.Warn(string.Format("Cannot find target filename in job for media {0}", job.MediaId));
                    continue;
                }
                var fileToCheck = MediaPath.Combine(destinationPath, job.TargetFileName);
                if (!MediaFile.Exists(fileToCheck))
                {
                    Log.Error(String.Format("Media {0} was not downloaded. {1}", job.MediaId, fileToCheck));
                }
            }
        }

        /// <summary>
        /// Downloads the whole file in a single request to the job's destination; a socket-level IO
        /// failure switches to the ranged download, and any other error is logged and swallowed so
        /// that the batch goes on.
        /// </summary>
        private void ExportMediaFile(string url, ExportJob job)
        {
            var handler = new WebRequestHandler()
            {
                ServerCertificateValidationCallback =
                      new RemoteCertificateValidationCallback((sender, certification, chain, sslPolicyErrors) =>
                      {
                          // The server certificate is accepted only when the platform reports no
                          // policy errors.
                          return sslPolicyErrors == SslPolicyErrors.None;
                      }),
                UseCookies = true,
            };

            // 300000 ms is five minutes, used as both the request timeout and the client timeout.
            var timeout = 300000;

            try
            {
                var mediaUrl = EnsureAbsoluteUri(url);

                // The header value is the Base64 of identity and password joined by a colon, with
                // each character cast to a single byte.
                var iv3Auth = Convert.ToBase64String(
                    (LoginModel.Instance.ClientIdentity + ":" + LoginModel.Instance.ClientPassword).Select(c => (byte)c).ToArray());

                WebRequest req = WebRequest.Create(mediaUrl);
                req.Method = "GET";
                req.Headers.Add("IVAuthorization", "Basic " + iv3Auth);
                req.Timeout = timeout;

                using (var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMilliseconds(timeout),
                })
                {
                    using var response = req.GetResponse();
                    var destinationPath = CalculateDestinationPath(job, jobInfo.Preset.ExportType);
                    // DownloadJobs only computes the per-media folder, so it is created here on
                    // first use.
                    if (!MediaDirectory.Exists(destinationPath))
                    {
                        MediaDirectory.CreateDirectory(destinationPath);
                    }

                    try
                    {
                        // The whole body is buffered in memory before writing, so the file is
                        // written only after the body has been read completely.
                        var fileContents = response.GetResponseStream().ToMemoryStream().ReadAll();

                        
                            // A body made only of zero bytes is rejected before anything is
                            // written; an empty body counts too, since All returns true when there
                            // are no elements.
                            if(fileContents.All(d => d == 0))
                        {
                            throw new Exception("All ZEROS!!!!");
                        }

                        using (var versatileStream = MediaStream.CreateVersatileStream(
                            MediaPath.Combine(destinationPath, job.TargetFileName)))
                        {
                            versatileStream.WriteContent(fileContents);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        // Rethrown so that the outer handlers decide: a socket-caused IOException
                        // goes to the chunked retry, and anything else is logged again as a copy
                        // error.
                        throw e;
                    }
                }
            }
            catch (IOException ioe) when (ioe.InnerException is System.Net.Sockets.SocketException)
            {
                // The fallback gets the original relative or absolute URL and resolves it again
                // itself.
                Log.Warn(string.Format("Error downloading media {0}, will try agaín'", job.MediaId), ioe);
                // try again
                ExportMediaFileInChunks(url, job);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error copying media {0}, '{1}', url: {2}", job.MediaId, job.MediaName, url), ex);
            }

        }

        /// <summary>
        /// Turns the given request into a HEAD request and returns the Content-Length the server
        /// reports without downloading the body; the request is not used again afterwards.
        /// </summary>
        private long GetFileSize(WebRequest req)
        {
            req.Method = "HEAD";
            using (var wr = req.GetResponse())
            {
                return wr.ContentLength;
            }
        }

        private void ExportMediaFileInChunks(string url, ExportJob job)
        {
            var handler = new WebRequestHandler();
            handler.ServerCertificateValidationCallback =
                      new RemoteCertificateValidationCallback((sender, certification, chain, sslPolicyErrors) =>
                      {
                          return sslPolicyErrors == SslPolicyErrors.None;
                      });
            handler.UseCookies = true;

            // Up to three full attempts, two seconds apart, and only for socket-caused IO errors.
            int retryCount = 3;
            int retryDelay = 2000;

            var timeout = 300000;

            // Each ranged request asks for 4 MiB, which is 4194304 bytes.
            int chunk = 1024 * 1024 * 4;

            var mediaUrl = EnsureAbsoluteUri(url);

            var iv3Auth = Convert.ToBase64String(
                (LoginModel.Instance.ClientIdentity + ":" + LoginModel.Instance.ClientPassword).Select(c => (byte)c).ToArray());

            long size = 0;


            try
            {
                HttpWebRequest req = WebRequest.Create(mediaUrl) as HttpWebRequest;
                req.Method = "GET";
                req.Headers.Add("IVAuthorization", "Basic " + iv3Auth);
                req.Timeout = timeout;
                // If the size lookup fails, export of this media ends without a file being
                // written.
                size = GetFileSize(req);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Error getting file size for media {0}, '{1}', url: {2}", job.MediaId, job.MediaName, url), e);
                return;
            }



            var destinationPath = CalculateDestinationPath(job, jobInfo.Preset.ExportType);
            if (!MediaDirectory.Exists(destinationPath))
            {
                MediaDirectory.CreateDirectory(destinationPath);
            }

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    long offset = 0;
                    var fileName = MediaPath.Combine(destinationPath, job.TargetFileName);
                    // Every attempt restarts at offset zero, so the partial file from an earlier
                    // attempt is removed first.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    using (var writeStream = MediaStream.CreateVersatileStream(fileName))
                    {
                        while (offset < size)
                        {
                            HttpWebRequest req = WebRequest.Create(mediaUrl) as HttpWebRequest;
                            req.Method = "GET";
                            req.Headers.Add("IVAuthorization", "Basic " + iv3Auth);
                            // Range ends are inclusive: a 10 MiB file is fetched as 0 to 4194303,
                            // 4194304 to 8388607 and 8388608 onward, and the last response returns
                            // only the remaining 2 MiB.
                            req.AddRange(offset, offset + chunk - 1);

                            using (var response = req.GetResponse())
                            {
                                using (var readStream = response.GetResponseStream())
                                {
                                    var bytes = new byte[chunk];
                                    // The offset advances by the bytes actually read, not by the
                                    // chunk size, so the next range starts exactly where this
                                    // response ended.
                                    for (int bytesRead = readStream.Read(bytes, 0, bytes.Length);
                                        bytesRead > 0;
                                        bytesRead = readStream.Read(bytes, 0, bytes.Length))
                                    {
                                        writeStream.Write(bytes, 0, bytesRead);
                                        offset += bytesRead;
                                    }
                                }
                            }
                        }
                    }
                    // Reaching here means every range was written, so no further attempts are
                    // made.
                    break;
                }
                catch (IOException ioe) when (ioe.InnerException is System.Net.Sockets.SocketException)
                {
                    Log.Error(string.Format("Error copying media {0}, '{1}', url: {2}. Attempt {3} of {4}", 
                        job.MediaId, job.MediaName, url, i + 1, retryCount), ioe);
                    // No delay is taken after the last attempt fails.
                    if (i == retryCount - 1)
                    {
                        break;
                    }
                    Task.Delay(retryDelay).Wait();
                }
                catch (Exception ex)
                {
                    // Any other error ends the retries at once.
                    Log.Error(string.Format("Error copying media {0}, '{1}', url: {2}", job.MediaId, job.MediaName, url), ex);
                    break;
                }
            }

        }

        /// <summary>
        /// Relative URLs are resolved against ApiUrl by standard URI rules, so a trailing slash
        /// matters: with a base path of /api/, media/1 gives /api/media/1, while a base path of
        /// /api gives /media/1.
        /// </summary>
        private Uri EnsureAbsoluteUri(string url)
        {
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return new Uri(new Uri(LoginModel.Instance.ApiUrl), url);
            }
            else
            {
                return new Uri(url);
            }
        }

        /// <summary>
        /// ExcelOnly puts every file directly in OutputDirectory; any other type nests it as
        /// OutputDirectory, then the vault segment, then the media id, so vault Main and id 42 give
        /// OutputDirectory/Main/42.
        /// </summary>
        private string CalculateDestinationPath(ExportJob job, ExportType type = ExportType.File)
        {
            if(type == ExportType.ExcelOnly)
            {
                return OutputDirectory;
            }
            else
            {
                return MediaPath.Combine(MediaPath.Combine(OutputDirectory, ToPathSegment(job.VaultName)), job.MediaId.ToString());
            }
        }

        /// <summary>
        /// The media name's own extension wins; when it has none, the URL's extension is appended,
        /// so the name Report with a URL ending in file.pdf becomes Report.pdf.
        /// </summary>
        private string CalculateFileName(ExportJob job, string url)
        {
            var fileName = CleanMediaName(job);
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                extension = Path.GetExtension(url);
                fileName = Path.GetFileNameWithoutExtension(fileName) + extension;
            }
            return ToPathSegment(fileName);
        }

        private static string ToPathSegment(string name)
        {
            // Slashes become underscores so that a name cannot add directory levels; a name made
            // only of dots and spaces has its dots replaced too, so .. becomes __ and null becomes
            // an empty segment.
            var segment = (name ?? "").Replace('\\', '_').Replace('/', '_');
            if (segment.Length > 0 && segment.Trim('.', ' ').Length == 0)
            {
                segment = segment.Replace('.', '_');
            }
            return segment;
        }
        /// <summary>
        /// Writes no-name back into the job when the name is empty, then replaces characters one by
        /// one: A&amp;B: C? becomes A-B-_C-.
        /// </summary>
        private string CleanMediaName(ExportJob job)
        {
            if (string.IsNullOrEmpty(job.MediaName))
            {
                job.MediaName = "no-name";
            }
            return job.MediaName
                .Replace('&', '-')
                .Replace('\r', '_')
                .Replace('\n', '_')
                .Replace('?', '-')
                .Replace(':', '-')
                .Replace('>', '-')
                .Replace('<', '-')
                .Replace('/', '_')
                .Replace('\\', '_')
                .Replace(',', '-')
                .Replace(' ', '_') ?? "";
        }
    }
}
