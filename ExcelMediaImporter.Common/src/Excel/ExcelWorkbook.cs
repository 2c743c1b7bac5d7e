using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelMediaImporter.Common.Excel
{
    /// <summary>
    /// One workbook in its own Excel application: opened from a path, or a new one when the path is
    /// null. Dispose closes the workbook and quits the application.
    /// </summary>
    public class ExcelWorkbook : IDisposable
    {
        private readonly Application _application;
        private readonly Workbook _workbook;

        public ExcelWorkbook(string path)
        {
            _application = new Application();
            _workbook = path == null ? _application.Workbooks.Add() : _application.Workbooks.Open(path);
        }

        /// <summary>
        /// Throws when the workbook has no sheet of that name.
        /// </summary>
        public Worksheet GetWorksheet(string name)
        {
            return _workbook.Worksheets[name];
        }

        /// <summary>
        /// index is 1-based.
        /// </summary>
        public Worksheet GetWorksheet(int index)
        {
            return _workbook.Worksheets[index];
        }

        public void SaveAs(string path)
        {
            _workbook.SaveAs(path);
        }

        public void Dispose()
        {
            _workbook.Close();
            _application.Quit();
        }
    }
}
