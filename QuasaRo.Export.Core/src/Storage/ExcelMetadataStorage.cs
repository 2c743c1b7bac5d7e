/*
 * Builds a metadata.xlsx workbook through Excel interop. The first call to SaveMetadataRow or
 * SetHeaderRow creates the workbook and takes its first worksheet. The header goes in row 1, and
 * data rows are appended from row 2 onward. SetColumnInfo colors and sizes columns over the rows
 * written so far, so it should follow the rows it is meant to cover. SaveToFolder writes the file
 * and resets state for the next workbook.
 */
using QuasaRo.Export.Core.v3_4;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ExcelMediaImporter.Common.Excel;
using Microsoft.Office.Interop.Excel;

namespace QuasaRo.Export.Core.Storage
{
    public class ExcelMetadataStorage : IMetadataFileStorage
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ExcelMetadataStorage));

        private ExcelWorkbook _excel;
        private Worksheet _worksheet;
        /// <summary>
        /// The next data row to write; 0 means no data row has been written yet in the current
        /// workbook, otherwise it is one past the last written row.
        /// </summary>
        private int _currentRow;

        private static bool? _isEnabled;

        public static bool IsEnabled
        {
            get
            {
                // Checks once per process whether an Excel workbook can be created, and caches the
                // result, including failure.
                if (_isEnabled == null)
                {
                    try
                    {
                        // Creating and disposing a throwaway workbook is the probe; any exception
                        // it throws counts as disabled.
                        using (new ExcelWorkbook(null))
                        {
                            _isEnabled = true;
                        }
                    }
                    catch
                    {
                        _isEnabled = false;
                    }
                }
                return _isEnabled.Value;
            }
        }

        public void SaveMetadataRow(List<string> row)
        {
            if (_excel == null)
            {
                _excel = new ExcelWorkbook(null);
                Log.Debug("Creating excel worksheet");
                _worksheet = _excel.GetWorksheet(1);
            }

            // Row 1 is kept for the header, so data rows start at 2.
            if (_currentRow == 0)
            {
                _currentRow = 2;
            }
            // The post-increment writes at the current row and then advances, so three calls fill
            // rows 2, 3 and 4 and leave _currentRow at 5.
            _worksheet.SetRow(_currentRow++, row.ToArray());
        }

        /// <summary>
        /// Writing the header does not move _currentRow, so this may be called before or after data
        /// rows.
        /// </summary>
        public void SetHeaderRow(List<string> headings)
        {
            if (_excel == null)
            {
                _excel = new ExcelWorkbook(null);
                _worksheet = _excel.GetWorksheet(1);
            }
            _worksheet.SetRow(1, headings.ToArray());
        }

        /// <summary>
        /// Uses _worksheet directly, so a header or data row must already have been written in this
        /// workbook. Any type other than Metadata gets the read-only colors.
        /// </summary>
        public void SetColumnInfo(int startCol, int stopCol, int width, ColumnType type)
        {

            // Sets the headerrow background according to metadatatype
            var headerColor = _readonlyHeaderColor;
            var cellColor = _readonlyCellColor;
            if (type == ColumnType.Metadata)
            {
                headerColor = _metadataHeaderColor;
                cellColor = _metadataCellColor;
            }
            _worksheet.SetBackgroundColor(1, startCol, 1, stopCol, headerColor);

            // Sets the cell background according to metadatatype, when there are data rows
            if (_currentRow > 2)
            {
                // For example, after rows 2 to 4 are written, _currentRow is 5 and rows 2 through
                // 4 are colored.
                _worksheet.SetBackgroundColor(2, startCol, _currentRow - 1, stopCol, cellColor);
            }

            // Sets column width
            for (var i = startCol; i <= stopCol; i++)
            {
                _worksheet.SetColumnWidth(i, width);
            }
        }

        public void SaveToFolder(string path)
        {
            var filePath = Path.Combine(path, "metadata.xlsx");
            try
            {
                _excel.SaveAs(filePath);
                Log.Debug("Saved metadata excel file " + filePath);
            }
            finally
            {
                // The workbook is released after saving, or a failed save, and the next
                // SaveMetadataRow starts a new one from row 2.
                _excel.Dispose();
                _excel = null;
                _currentRow = 0;
            }
        }

        /// <summary>
        /// ToOle converts each RGB color into the OLE integer that SetBackgroundColor receives.
        /// </summary>
        private readonly int _readonlyHeaderColor = ColorTranslator.ToOle(Color.FromArgb(255, 217, 102));
        private readonly int _metadataHeaderColor = ColorTranslator.ToOle(Color.FromArgb(169, 208, 142));
        private readonly int _readonlyCellColor = ColorTranslator.ToOle(Color.FromArgb(255, 242, 204));
        private readonly int _metadataCellColor = ColorTranslator.ToOle(Color.FromArgb(226, 239, 218));
    }
}
