// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): no Excel and no COM here, so
// these types work on .xlsx files through ClosedXML. Only the members that the project calls.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        internal readonly IXLWorksheet Sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            Range = new RangeIndexer(this);
        }

        public Range Cells => new Range(this, 1, 1, Microsoft.Office.Interop.Excel.Range.MaxRow, Microsoft.Office.Interop.Excel.Range.MaxColumn);

        /// <summary>Stands for Excel's indexed property: Range["A1:B2"] or Range[cell1, cell2].</summary>
        public RangeIndexer Range { get; }

        public Range UsedRange
        {
            get
            {
                var used = Sheet.RangeUsed();
                if (used == null)
                {
                    return new Range(this, 1, 1, 1, 1);
                }
                var address = used.RangeAddress;
                return new Range(this, address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber, address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);
            }
        }
    }

    public class RangeIndexer
    {
        private readonly Worksheet _sheet;

        internal RangeIndexer(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Range this[string address]
        {
            get
            {
                var range = _sheet.Sheet.Range(address).RangeAddress;
                return new Range(_sheet, range.FirstAddress.RowNumber, range.FirstAddress.ColumnNumber, range.LastAddress.RowNumber, range.LastAddress.ColumnNumber);
            }
        }

        /// <summary>The smallest range holding both cells, in whichever order they are given.</summary>
        public Range this[object cell1, object cell2]
        {
            get
            {
                Range first = (Range)cell1, second = (Range)cell2;
                return new Range(_sheet, Math.Min(first.Row, second.Row), Math.Min(first.Column, second.Column), Math.Max(first.LastRow, second.LastRow), Math.Max(first.LastColumn, second.LastColumn));
            }
        }
    }
}
