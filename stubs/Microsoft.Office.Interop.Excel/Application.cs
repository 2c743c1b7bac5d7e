// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): no Excel and no COM here, so
// these types work on .xlsx files through ClosedXML. Only the members that the project calls.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Quit here only disposes the workbooks, unsaved and without a prompt; Excel asks about
        /// unsaved changes unless DisplayAlerts is off.
        /// </summary>
        public void Quit()
        {
            foreach (var workbook in Workbooks.Loaded.ToArray())
            {
                workbook.Close();
            }
        }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Loaded = new List<Workbook>();

        public Workbook Open(string Filename)
        {
            return Load(new XLWorkbook(Filename));
        }

        public Workbook Add()
        {
            // Always one sheet, Sheet1, here; Excel adds as many sheets as
            // Application.SheetsInNewWorkbook gives.
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            return Load(book);
        }

        private Workbook Load(XLWorkbook book)
        {
            var workbook = new Workbook(book, this);
            Loaded.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook _book;
        private readonly Workbooks _owner;

        internal Workbook(XLWorkbook book, Workbooks owner)
        {
            _book = book;
            _owner = owner;
            Worksheets = new Sheets(book);
        }

        public Sheets Worksheets { get; }

        public void SaveAs(string Filename)
        {
            _book.SaveAs(Filename);
        }

        public void Close()
        {
            if (_owner.Loaded.Remove(this))
            {
                _book.Dispose();
            }
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook _book;

        internal Sheets(XLWorkbook book)
        {
            _book = book;
        }

        /// <summary>A sheet by name or by 1-based position; anything else throws, as Excel does.</summary>
        public dynamic this[object Index]
        {
            get
            {
                IXLWorksheet sheet;
                if (Index is int position && position >= 1 && position <= _book.Worksheets.Count)
                {
                    sheet = _book.Worksheet(position);
                }
                else if (!(Index is string name && _book.Worksheets.TryGetWorksheet(name, out sheet)))
                {
                    throw new COMException("Invalid index. (DISP_E_BADINDEX)");
                }
                return new Worksheet(sheet);
            }
        }
    }
}
