/*
 * Builds an import job list from an Excel workbook, opened through Excel automation, by reading
 * rows below a "Media Path" header. The static entry point constructs a parser, which opens the
 * workbook and parses the import sheet, then disposes the parser before returning the collected
 * job info. Disposal quits the single Excel application shared by all parsers.
 */
using System;
using ExcelMediaImporter.Common.Excel;
using QuasaRo.Import.Core.Models;

namespace ExcelMediaImporter.Excel
{
    public class ExcelParser : IDisposable
    {
        private readonly Microsoft.Office.Interop.Excel.Workbook _workBook;
        private Microsoft.Office.Interop.Excel.Worksheet _sheetSettings;
        private Microsoft.Office.Interop.Excel.Worksheet _sheetImport;

        private readonly ImportJobInfo _jobInfo;
        /// <summary>
        /// Static, so every parser reuses one Excel instance until Dispose quits it and clears the
        /// field, after which the next access starts a new one.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application _application;
        private QuasaRo.Client.Configuration.ClientConfigurationSection ivClientConfig;
        private Microsoft.Office.Interop.Excel.Application ExcelApp
        {
            get
            {
                if (_application == null)
                {
                    _application = new Microsoft.Office.Interop.Excel.Application();
                }
                return _application;
            }
        }
        /// <summary>
        /// If opening or parsing throws, Excel is quit before the exception is rethrown.
        /// </summary>
        private ExcelParser(string excelPath, int maxNumberOfMedia)
        {

            _jobInfo = new ImportJobInfo();
            _jobInfo.MaxNumberOfMedia = maxNumberOfMedia;
            try
            {
                _workBook = ExcelApp.Workbooks.Open(excelPath);
                _parseImport();
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        public static ImportJobInfo GetImportJobInfo(string excelPath, int maxNumberOfMedia)
        {
            using (var excelParser = new ExcelParser(excelPath, maxNumberOfMedia))
            {
                return excelParser._jobInfo;
            }
        }
        private void _parseImport()
        {
            try
            {
                // If looking up the sheet by name throws, the first worksheet is used instead.
                _sheetImport = _workBook.Worksheets["Import"];
            }
            catch (Exception ex)
            {
                _sheetImport = _workBook.Worksheets[1];
            }

            if (_sheetImport == null)
            {
                throw new Exception("Could not open sheet from workbook!");
            }

            // Anchor
            var anchor = _sheetImport.FindString("Media Path").GetCell(CellTarget.Below);

            // The range starts at the anchor and spans MaxNumberOfMedia rows and six columns; with
            // the anchor at row 3 and a maximum of 10, the last row is 12.
            dynamic lastFilledCell = _sheetImport.Cells[(anchor.Row - 1) + _jobInfo.MaxNumberOfMedia, anchor.Column + 5];
            var errorCount = 0;
            foreach (Microsoft.Office.Interop.Excel.Range row in _sheetImport.Range[anchor, lastFilledCell].Rows)
            {
                try
                {
                    var task = new ImportJob(row);
                    _jobInfo.ImportJobList.Add(task);
                }
                catch(Exception ex)
                {
                    errorCount++;
                    // The sixth failing row ends parsing early, keeping the jobs already added.
                    if (errorCount > 5)
                    {
                        return;
                    }
                }
            }
        }
        public void Dispose()
        {
            if (_application != null)
            {
                    _application.Quit();
                    _application = null;
            }
        }
    }
}
