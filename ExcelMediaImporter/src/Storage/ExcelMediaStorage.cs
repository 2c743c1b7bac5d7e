/*
 * Adapts an ImportJobInfo to IMediaStorage so the importer reads the sheet's jobs as media.
 * GetMedia returns the job list itself, whatever location is asked for, and Store always throws.
 */
using System;
using System.Collections.Generic;
using QuasaRo.ContentTransfer.Common.Storage;
using QuasaRo.Import.Core.Models;

namespace ExcelMediaImporter.Storage
{
    /// <summary>
    /// Gives the Import sheet's jobs to the importer as its media.
    /// </summary>
    public class ExcelMediaStorage : IMediaStorage
    {
        private readonly ImportJobInfo _jobInfo;

        public ExcelMediaStorage(ImportJobInfo jobInfo)
        {
            _jobInfo = jobInfo;
        }

        public IEnumerable<IMedia> GetMedia(string location, ref Exception lastException)
        {
            return _jobInfo.ImportJobList;
        }

        public void Store(IMedia data, string location)
        {
            throw new NotSupportedException("The Excel sheet is a source only");
        }
    }
}
