/*
 * Uploads import jobs to the server in batches. It opens the connection when there is no client
 * yet and reads every job from the media storage. It then uploads each file with its vault,
 * categories and metadata, and saves each batch's items in one call. A file that fails is logged
 * and left out of its batch; a save that fails is logged, and the next batch still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.ContentTransfer.Common.Storage;
using QuasaRo.Import.Core.Models;

namespace QuasaRo.Import.Core
{
    /// <summary>
    /// Uploads the media that a storage gives, with name, vault, categories and metadata, BatchSize
    /// at a time.
    /// </summary>
    public class QuasaRoMediaImporter
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(QuasaRoMediaImporter));

        public Iv4Connection connection { get; set; }

        public int BatchSize { get; set; }

        public void Import(IMediaDataStorage dataStorage, IMediaStorage mediaStorage)
        {
            if (connection.Client == null)
            {
                connection.Open();
            }
            var helper = new IVHelper(connection.Client);
            Exception lastError = null;
            // Only ImportJob items are kept; any other IMedia the storage gives is dropped.
            var jobs = mediaStorage.GetMedia(null, ref lastError).OfType<ImportJob>().ToList();
            // A BatchSize of zero or below means one batch of all jobs; 250 jobs with BatchSize
            // 100 give the batches 0-99, 100-199 and 200-249.
            var batchSize = BatchSize > 0 ? BatchSize : jobs.Count;

            for (var start = 0; start < jobs.Count; start += batchSize)
            {
                var batch = new List<MediaItem>();
                foreach (var job in jobs.Skip(start).Take(batchSize))
                {
                    SystemTrayModel.InformUser("Uploading " + job.MediaPath);
                    try
                    {
                        // Upload comes before categories and metadata are set, so an item whose
                        // later steps throw is left out of the batch saved below.
                        var item = helper.MediaService.Upload(Path.GetFileName(job.MediaPath), File.ReadAllBytes(job.MediaPath), helper.EnsureVault(job.VaultName));
                        item.Categories = helper.CategoryHelper.ParseCategories(job.Categories)?.ToList();
                        item.Metadata = helper.CreateMetadataList(job.Metadata);
                        batch.Add(item);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed importing " + job.MediaPath + "\n" + ex.GetMessageTree(), ex);
                    }
                }

                try
                {
                    // Categories and metadata are sent only by this save, through the two option
                    // flags; the logged count is of items in the batch, not of jobs.
                    helper.MediaService.Save(batch, MediaServiceSaveOptions.SaveMetadata | MediaServiceSaveOptions.SaveCategories);
                    Log.Info("Imported " + batch.Count + " media");
                }
                catch (Exception ex)
                {
                    Log.Error("Failed saving " + batch.Count + " media\n" + ex.GetMessageTree(), ex);
                }
            }
        }
    }
}
