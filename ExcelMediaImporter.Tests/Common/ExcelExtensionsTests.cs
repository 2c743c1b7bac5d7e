using System;
using System.IO;
using System.Linq;
using ExcelMediaImporter.Common.Excel;
using Xunit;

namespace ExcelMediaImporter.Tests.Common
{
    public class ExcelExtensionsTests
    {
        [Fact]
        public void FindsCellsAndReadsValues()
        {
            using (var book = new ExcelWorkbook(null))
            {
                var sheet = book.GetWorksheet(1);
                sheet.SetRow(2, "x", "Media Path 2", "media path", "1");
                sheet.SetRow(3, "a", "b", "c", "2");

                var found = sheet.FindString("MEDIA PATH");
                Assert.Equal(new[] { 2, 3 }, new[] { found.Row, found.Column });
                Assert.Null(sheet.FindString("Media"));

                Assert.Equal("c", found.GetCell(CellTarget.Below).GetValue());
                Assert.Equal("1", found.GetCell(CellTarget.Right).GetValue());
                Assert.Equal("x", found.GetCell(CellTarget.Left, 2).GetValue());
                Assert.Equal(1, found.GetCell(CellTarget.Above).Row);
                Assert.ThrowsAny<Exception>(() => found.GetCell(CellTarget.Above, 2));

                var values = sheet.GetValues(2, 2, 3, 4);
                Assert.Equal(new[] { 1, 1 }, new[] { values.GetLowerBound(0), values.GetLowerBound(1) });
                Assert.Equal("b", values[2, 1]);
                Assert.Equal(2.0, values[2, 3]);
            }
        }

        [Fact]
        public void RowsColoursAndWidthsSurviveSaveAs()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (var book = new ExcelWorkbook(null))
            {
                var sheet = book.GetWorksheet(1);
                sheet.SetRow(1, "Id", "Name");
                sheet.SetBackgroundColor("A1:B1", 0x66D9FF);
                sheet.SetBackgroundColor(2, 1, 3, 2, 0xCCF2FF);
                sheet.SetColumnWidth(28, 30);
                sheet.SetColumnWidth(53, 12);
                book.SaveAs(path);
            }
            try
            {
                using (var book = new ExcelWorkbook(path))
                {
                    var sheet = book.GetWorksheet(1);
                    Assert.Equal(new object[] { "Id", "Name" }, sheet.GetValues(1, 1, 1, 2).Cast<object>());
                    Assert.Equal(0x66D9FF, Convert.ToInt32(sheet.Range["B1"].Interior.Color));
                    Assert.Equal(0xCCF2FF, Convert.ToInt32(sheet.Range["A3"].Interior.Color));
                    Assert.Equal(30.0, sheet.Range["AB1"].ColumnWidth);
                    Assert.Equal(12.0, sheet.Range["BA1"].ColumnWidth);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
