// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): no Excel and no COM here, so
// these types work on .xlsx files through ClosedXML. Only the members that the project calls.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Range : IEnumerable
    {
        internal const int MaxRow = 1048576, MaxColumn = 16384;
        internal readonly int LastRow, LastColumn;
        private readonly char _kind; // 'c' cells, 'r' rows, 'k' columns: what Count and foreach step over

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn, char kind = 'c')
        {
            if (row < 1 || column < 1 || lastRow > MaxRow || lastColumn > MaxColumn)
            {
                throw new COMException("Exception from HRESULT: 0x800A03EC");
            }
            Worksheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            _kind = kind;
        }

        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }
        public Range Cells => new Range(Worksheet, Row, Column, LastRow, LastColumn);
        public Range Rows => new Range(Worksheet, Row, Column, LastRow, LastColumn, 'r');
        public Range Columns => new Range(Worksheet, Row, Column, LastRow, LastColumn, 'k');
        public int Count => _kind == 'r' ? Height : _kind == 'k' ? Width : Height * Width;
        public Interior Interior => new Interior(XlRange);
        public object Value => Read(false);
        public object Value2 => Read(true);

        private int Height => LastRow - Row + 1;
        private int Width => LastColumn - Column + 1;
        private IXLRange XlRange => Worksheet.Sheet.Range(Row, Column, LastRow, LastColumn);

        /// <summary>The cell at [row, column] counted from this range's first cell; it may lie outside the range.</summary>
        public dynamic this[int row, int column]
        {
            get { return At(row, column); }
            set
            {
                var cell = At(row, column);
                Worksheet.Sheet.Cell(cell.Row, cell.Column).Value = value;
            }
        }

        public object ColumnWidth
        {
            get { return Worksheet.Sheet.Column(Column).Width; }
            set { Worksheet.Sheet.Columns(Column, LastColumn).Width = Convert.ToDouble(value); }
        }

        private Range At(int row, int column)
        {
            return new Range(Worksheet, Row + row - 1, Column + column - 1, Row + row - 1, Column + column - 1);
        }

        /// <summary>One cell gives its value; several give a 1-based object[,]. Numbers come back as double.</summary>
        private object Read(bool value2)
        {
            if (Height == 1 && Width == 1)
            {
                return Read(Worksheet.Sheet.Cell(Row, Column), value2);
            }
            var values = Array.CreateInstance(typeof(object), new[] { Height, Width }, new[] { 1, 1 });
            foreach (var cell in XlRange.CellsUsed(XLCellsUsedOptions.Contents))
            {
                var address = cell.Address;
                values.SetValue(Read(cell, value2), address.RowNumber - Row + 1, address.ColumnNumber - Column + 1);
            }
            return values;
        }

        private static object Read(IXLCell cell, bool value2)
        {
            var value = cell.Value;
            if (value is string text)
            {
                return text.Length == 0 ? null : text;
            }
            if (value is DateTime date)
            {
                return value2 ? (object)date.ToOADate() : date;
            }
            if (value is TimeSpan time)
            {
                return time.TotalDays;
            }
            return value is bool ? value : Convert.ToDouble(value);
        }

        /// <summary>
        /// Searches the displayed values from the cell after After (or after this range's first cell),
        /// by rows or by columns, forwards or backwards, wrapping round; null when nothing matches.
        /// What may hold the wildcards * and ? (~ escapes them); an empty What finds an empty cell.
        /// </summary>
        public Range Find(object What, object After, object LookIn, object LookAt, object SearchOrder, object SearchDirection, object MatchCase, object MatchByte, object SearchFormat)
        {
            // This stub ignores LookIn, MatchByte and SearchFormat and always matches the
            // displayed text, whereas Excel's Find uses LookIn to search formulas, values or
            // comments. Here a LookAt other than xlWhole always means a part match. Excel instead
            // reuses the LookIn, LookAt, SearchOrder and MatchByte settings saved from its last
            // Find when these arguments are omitted.
            var byColumns = Equals(SearchOrder, XlSearchOrder.xlByColumns);
            var previous = Equals(SearchDirection, XlSearchDirection.xlPrevious);
            var after = After as Range ?? this;
            long count = (long)Height * Width;
            Func<int, int, long> index = (r, c) => byColumns ? (long)(c - Column) * Height + r - Row : (long)(r - Row) * Width + c - Column;
            var start = index(after.Row, after.Column);
            // Steps from After in the search direction, 1 to count; After itself comes last.
            Func<long, long> distance = i => ((previous ? start - i : i - start) % count + count - 1) % count + 1;

            var what = What as string ?? What?.ToString() ?? "";
            if (what.Length == 0)
            {
                for (long step = 1; step <= count; step++)
                {
                    var i = ((previous ? start - step : start + step) % count + count) % count;
                    int r = (int)(byColumns ? Row + i % Height : Row + i / Width), c = (int)(byColumns ? Column + i / Height : Column + i % Width);
                    if (Worksheet.Sheet.Cell(r, c).IsEmpty(XLCellsUsedOptions.Contents))
                    {
                        return new Range(Worksheet, r, c, r, c);
                    }
                }
                return null;
            }

            var pattern = Regex.Replace(Regex.Escape(what), @"~(\\[*?]|~)|\\\*|\\\?", m => m.Groups[1].Success ? m.Groups[1].Value : m.Value == @"\*" ? ".*" : ".");
            if (Equals(LookAt, XlLookAt.xlWhole))
            {
                pattern = "^" + pattern + "$";
            }
            var options = RegexOptions.Singleline | RegexOptions.CultureInvariant | (MatchCase is bool match && match ? RegexOptions.None : RegexOptions.IgnoreCase);
            var found = XlRange.CellsUsed(XLCellsUsedOptions.Contents)
                .Select(cell => new { cell.Address, Text = cell.GetFormattedString() })
                .Where(cell => cell.Text.Length > 0 && Regex.IsMatch(cell.Text, pattern, options))
                .OrderBy(cell => distance(index(cell.Address.RowNumber, cell.Address.ColumnNumber)))
                .FirstOrDefault();
            return found == null ? null : new Range(Worksheet, found.Address.RowNumber, found.Address.ColumnNumber, found.Address.RowNumber, found.Address.ColumnNumber);
        }

        /// <summary>xlCellTypeLastCell: the cell at the last used row and the last used column.</summary>
        public Range SpecialCells(XlCellType Type, object Value)
        {
            // Type and Value are ignored, so every call gives the last used cell. Excel's
            // SpecialCells instead returns blanks, constants, formulas, visible cells and other
            // kinds of cell according to Type.
            var used = Worksheet.UsedRange;
            return new Range(Worksheet, used.LastRow, used.LastColumn, used.LastRow, used.LastColumn);
        }

        public IEnumerator GetEnumerator()
        {
            for (var r = Row; r <= (_kind == 'k' ? Row : LastRow); r++)
            {
                for (var c = Column; c <= (_kind == 'r' ? Column : LastColumn); c++)
                {
                    yield return new Range(Worksheet, r, c, _kind == 'k' ? LastRow : r, _kind == 'r' ? LastColumn : c);
                }
            }
        }
    }

    public class Interior
    {
        private readonly IXLRange _range;

        internal Interior(IXLRange range)
        {
            _range = range;
        }

        /// <summary>An OLE colour (0xBBGGRR); a cell without fill reads as white.</summary>
        public object Color
        {
            get
            {
                var fill = _range.FirstCell().Style.Fill;
                if (fill.PatternType == XLFillPatternValues.None)
                {
                    return 16777215.0;
                }
                var color = fill.BackgroundColor.Color;
                return (double)(color.R | color.G << 8 | color.B << 16);
            }
            set
            {
                var ole = Convert.ToInt32(value);
                _range.Style.Fill.BackgroundColor = XLColor.FromArgb(ole & 0xFF, ole >> 8 & 0xFF, ole >> 16 & 0xFF);
            }
        }
    }
}
