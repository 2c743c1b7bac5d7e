/*
 * Reads media rows from the Import sheet of a workbook and passes them to QuasaRoMediaImporter.
 * Start finds the Media Path header, takes MaxNoOfItems rows after skipping Skip rows, widens the
 * range when custom metadata columns are present, and turns each row into an ImportJob. The jobs
 * reach the importer through ExcelMediaStorage together with a new connection. Prepare has nothing
 * to check and always returns true.
 */
using ExcelMediaImporter.Common;
using ExcelMediaImporter.Common.Excel;
using ExcelMediaImporter.Common.Jobs;
using ExcelMediaImporter.Storage;
using QuasaRo.Import.Core;
using QuasaRo.Import.Core.Models;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;

namespace ExcelMediaImporter.Jobs
{
    public class ImportMediaJob : IJob
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ImportMediaJob));

        /// <summary>
        /// Sets both how many rows are read from the sheet and the importer's batch size.
        /// </summary>
        public int MaxNoOfItems { get; set; }
        /// <summary>
        /// Number of data rows skipped below the header before reading starts.
        /// </summary>
        public int Skip { get; set; }

        public void Start()
        {
            if (!File.Exists(InputFile))
            {
                throw new FileNotFoundException("File does not exists", InputFile);
            }

            ImportJobInfo jobInfo;

            using (var excelWorkbook = new ExcelWorkbook(InputFile))
            {
                jobInfo = new ImportJobInfo();
                jobInfo.MaxNumberOfMedia = MaxNoOfItems;

                //Open Import sheet
                Worksheet worksheet;
                try
                {
                    worksheet = excelWorkbook.GetWorksheet("Import");
                }
                catch (Exception)
                {
                    // If the workbook has no Import sheet the lookup throws, and the first sheet
                    // is used instead.
                    worksheet = excelWorkbook.GetWorksheet(1);
                }

                if (worksheet == null)
                    throw new Exception("Could not open sheet from workbook!");

                //find the header cell
                var importHeaderRow = worksheet.FindString("Media Path");
                if (importHeaderRow == null)
                    throw new Exception("Could not find header row in worksheet!");

                //Now go down to its column, the beginning of the data table
                var cell = importHeaderRow.GetCell(CellTarget.Below, pos: Skip + 1);

                //go maxNumberOfMedia down
                var last = worksheet.Cells[cell.Row - 1 + jobInfo.MaxNumberOfMedia, cell.Column + 5];

                // The range spans MaxNumberOfMedia rows and six columns: with the header in row 3,
                // Skip 2 and MaxNoOfItems 10, it covers rows 6 to 15.
                var range = worksheet.Range[cell, last];

                List<string> metadataNames = null;
                
                // Find/insert custom metadata keys
                Range metadataHeaderRow = importHeaderRow.GetCell(CellTarget.Right, pos: 3);
                // The cell three columns right of the header holds either the word Metadata or the
                // first custom key; in the second case each column up to the used column count
                // gives one key, so 7 used columns give four keys.
                if (
                    metadataHeaderRow.GetValue() != "Metadata")
                {
                    // Custom properties exist
                    int lastColumn = worksheet.UsedRange.Columns.Count;  
                    // With three or fewer used columns, or with the Metadata marker present,
                    // metadataNames stays null and the range keeps its six columns.
                    if(lastColumn > 3)
                    {
                        metadataNames = new List<string>();
                        last = worksheet.Cells[cell.Row - 1 + jobInfo.MaxNumberOfMedia, lastColumn];
                        range = worksheet.Range[cell, last];

                        for (int i = 4; i <= lastColumn; i++)
                        {
                            metadataNames.Add(metadataHeaderRow.GetValue());
                            metadataHeaderRow = metadataHeaderRow.GetCell(CellTarget.Right, pos: 1);
                        }
                    }                        
                }
                
                // The counter is never reset, so parsing stops at the sixth failed row in total;
                // jobs parsed before that point are kept.
                int rowsInError = 0;
                foreach (Range row in range.Rows)
                {
                    try
                    {
                        jobInfo.ImportJobList.Add(new ImportJob(row, metadataNames));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(string.Format("Failed parsing import row {0}. {1}", row.Row, ex.Message));
                        rowsInError++;
                        if (rowsInError > 5)
                        {
                            break;
                        }
                    }
                }
            }
            // The connection is created after the workbook is disposed, and it reaches the
            // importer both through the job info and directly.
            var connection = new Iv4Connection(LoginModel.Instance);
            jobInfo.Connection = connection;

            var importer = new QuasaRoMediaImporter();
            importer.connection = jobInfo.Connection;
            importer.BatchSize = MaxNoOfItems;
            importer.Import(null, new ExcelMediaStorage(jobInfo));
        }

        public bool Prepare()
        {
            return true;
        }

        public string InputFile { get; set; }
    }
}
