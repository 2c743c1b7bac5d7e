/*
 * Wraps Excel interop calls on worksheets and ranges: finding cells by text, stepping to
 * neighbouring cells by CellTarget, reading values, and writing values, colours and column widths
 * by 1-based row and column numbers. Each method stands alone and keeps no state between calls.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelMediaImporter.Common.Excel
{
    public static class ExcelExtensions
    {
        /// <summary>
        /// Searches the whole sheet for a cell whose entire value matches, ignoring case. Find
        /// returns null when nothing matches, so callers must check the result.
        /// </summary>
        public static Range FindString(this Worksheet sheet, string search)
        {
            var found = sheet.Cells.Find(search, Type.Missing, XlFindLookIn.xlValues, XlLookAt.xlWhole, Type.Missing, XlSearchDirection.xlNext, false, Type.Missing, Type.Missing);
            return found;
        }

        public static Range FindFirstEmptyCell(this Range range, CellTarget direction = CellTarget.Right)
        {
            var found = range.Find(string.Empty, range, XlFindLookIn.xlValues, XlLookAt.xlPart, Type.Missing, XlSearchDirection.xlNext, false, Type.Missing, Type.Missing);
            return found;
        }

        /// <summary>
        /// Moves pos cells along one axis from the range's top-left cell. This leaves both offsets
        /// at zero and returns that same cell. For example, Left with pos 2 from row 4, column 5
        /// gives row 4, column 3.
        /// </summary>
        public static Range GetCell(this Range range, CellTarget target = CellTarget.This, int pos = 1)
        {
            var col_offset = 0;
            var row_offset = 0;
            switch (target)
            {
                case CellTarget.Above:
                    row_offset = -pos;
                    break;
                case CellTarget.Below:
                    row_offset = pos;
                    break;
                case CellTarget.Left:
                    col_offset = -pos;
                    break;
                case CellTarget.Right:
                    col_offset = pos;
                    break;
            }

            return (Range)range.Worksheet.Cells[range.Row + row_offset, range.Column + col_offset];
        }

        public static string GetValue(this Range range)
        {
            // Value2 gives the raw cell value, so dates come back as numbers. An empty cell yields
            // null, not an empty string.
            return range.Value2?.ToString();
        }

        public static void SetValue(this Worksheet worksheet, int row, int col, string value)
        {
            worksheet.Cells[row, col] = value;
        }

        /// <summary>
        /// Writes the values left to right from column 1, so values[0] lands in column A.
        /// </summary>
        public static void SetRow(this Worksheet worksheet, int row, params string[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                worksheet.Cells[row, i + 1] = values[i];
            }
        }

        public static void SetBackgroundColor(this Worksheet worksheet, string range, int color)
        {
            var cells = worksheet.Range[range];
            // Color takes an Excel RGB integer, which is red plus green times 256 plus blue times
            // 65536.
            cells.Interior.Color = color;
        }

        public static void SetBackgroundColor(this Worksheet worksheet, int r1, int c1, int r2, int c2, int color)
        {
            // The two corner cells are passed to Range[] so that it spans the whole block between
            // them.
            dynamic r_1 = worksheet.Cells[r1, c1];
            dynamic r_2 = worksheet.Cells[r2, c2];
            var cells = worksheet.Range[r_1, r_2];
            cells.Interior.Color = color;
        }

        public static void SetColumnWidth(this Worksheet worksheet, int columnIndex, int width)
        {
            // Builds the column letters from the 1-based index. Index 27 gives remain 26 and
            // significant 1, then segments [0, 0], so the letters are AA. Index 53 gives segments
            // [1, 0], so the letters are BA.
            var segments = new System.Collections.Generic.List<int>();
            var remain = columnIndex - 1;
            var significant = (int)(remain / 26.0);
            if (significant >= 1)
            {
                segments.Add(significant - 1);
                remain -= 26 * significant;
            }
            segments.Add(remain);

            var col = "";
            for (int i = 0; i < segments.Count; i++)
            {
                col += ((char)(65 + segments[i])).ToString();
            }
            // Setting the width on the column's cell in row 1 resizes the whole column.
            var range = col + "1:" + col + "1";
            var cells = worksheet.Range[range];
            cells.ColumnWidth = width;
        }

        public static object[,] GetValues(this Worksheet worksheet, int r1, int c1, int r2, int c2)
        {
            dynamic p1 = worksheet.Cells[r1, c1];
            dynamic p2 = worksheet.Cells[r2, c2];
            var cells = worksheet.Range[p1, p2];
            // Excel returns a 1-based two-dimensional array, so index [1,1] holds the cell at r1,
            // c1.
            var value = cells.Value;
            return (object[,])value;
        }
    }

    public enum CellTarget
    {
        This,
        Above,
        Right,
        Below,
        Left
    }
}
