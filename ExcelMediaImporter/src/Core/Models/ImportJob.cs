/*
 * Turns one spreadsheet row into an import job: cells 1 to 3 give the media path, vault name and
 * categories, and later cells give metadata values keyed by the given names. ImportJobInfo gathers
 * the jobs of one run with an item limit and a connection.
 */
using System;
using System.Collections.Generic;
using ExcelMediaImporter.Common.Excel;
using Microsoft.Office.Interop.Excel;
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.Import.Core.Models
{
    /// <summary>
    /// One row of the Import sheet: Media Path, Vault, Categories, then one column a custom
    /// metadata name.
    /// </summary>
    public class ImportJob : IMedia
    {
        public string MediaPath { get; }
        public string VaultName { get; }
        public string Categories { get; }
        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();

        public string PhysicalPath => MediaPath;

        public ImportJob(Range row, List<string> metadataNames = null)
        {
            MediaPath = ((Range)row.Cells[1, 1]).GetValue();
            // A row whose first cell is empty or whitespace is rejected, so every job has a path
            // to read and upload.
            if (string.IsNullOrWhiteSpace(MediaPath))
            {
                throw new ArgumentException("Row " + row.Row + " holds no media path");
            }
            VaultName = ((Range)row.Cells[1, 2]).GetValue();
            Categories = ((Range)row.Cells[1, 3]).GetValue();
            // Name i reads column i + 4, so the first name reads column 4 (D); a null name skips
            // its column, and a repeated name keeps the later column's value.
            for (var i = 0; metadataNames != null && i < metadataNames.Count; i++)
            {
                if (metadataNames[i] != null)
                {
                    Metadata[metadataNames[i]] = ((Range)row.Cells[1, i + 4]).GetValue();
                }
            }
        }
    }

    public class ImportJobInfo
    {
        public int MaxNumberOfMedia { get; set; }
        public List<ImportJob> ImportJobList { get; } = new List<ImportJob>();
        public Iv4Connection Connection { get; set; }
    }
}
