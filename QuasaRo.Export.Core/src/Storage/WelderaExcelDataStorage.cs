/*
 * Writes one spreadsheet row per data object into a new worksheet added to a template workbook,
 * and saves the result under a second file name in the same fixed folder. Known metadata names are
 * mapped to columns 0 to 7. Column 6 falls back to the date the object was added. Columns 8 and 9
 * take the album path and a URL built from the object's path.
 */
using ExcelLibrary.SpreadSheet;
using QuasaRo.ContentTransfer.Common.Storage;
using QuasaRo.Export.Core.v3_4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;

namespace QuasaRo.Export.Core.Storage
{
    public class WelderaExcelDataStorage : IMediaDataStorage
    {
        /// <summary>
        /// Metadata name to zero-based column index, shared by every instance because it is static.
        /// </summary>
        private static readonly Dictionary<string, int> ExcelMapping = new Dictionary<string, int>();

        private const string OrginalUrlPathFormat = "http://www.building-supplies.example/ImageStoreNET/Data/ImageDB/{0}";
        /// <summary>
        /// The data must be a List&lt;DataObject&gt;, such as DataObjectList. Any other IMediaData
        /// gives a null list, and the loop below then throws.
        /// </summary>
        public void Store(IMediaData data, string location)
        {
            var dataObjects = data as List<DataObject>;

            Console.WriteLine("Creating excel file!");

            var filePath = @"C:\projekt\WelderaIVToExcel\IvToExcel";
            var fileName = "QuasaRo_kolumner_export.xls";
            // The template file must exist in this folder. It is loaded but never overwritten,
            // because the save goes to the _dev file name.
            var workbook = Workbook.Load(Path.Combine(filePath, fileName));

            // The mapping is static, so it is cleared before a second call to Store in the same
            // process adds its keys again.
            ExcelMapping.Clear();
            ExcelMapping.Add("Artikelnummer", 0);
            ExcelMapping.Add("Artikelnummer/Bildnamn", 1);
            ExcelMapping.Add("Description", 2);
            ExcelMapping.Add("Leverantör", 3);
            ExcelMapping.Add("Produktbenämning", 4);
            ExcelMapping.Add("Produktbeskrivning", 5);
            ExcelMapping.Add("Publiceringsdatum", 6);
            ExcelMapping.Add("Synonymer", 7);

            var worksheet = new Worksheet("IV Export");
            // Rows start at 1, so row 0 of the new worksheet is left empty.
            int ivRow = 1;



            foreach (var dataObject in dataObjects)
            {
                foreach (var md in dataObject.MetaDatas)
                {
                    // A metadata name missing from the mapping has no column and is left out.
                    if (ExcelMapping.TryGetValue(md.Name, out var column))
                    {
                        worksheet.Cells[ivRow, column] = new Cell(md.Value);
                    }
                }

                // When no metadata supplied text for the publishing-date column, the object's
                // DateAdded string is used instead.
                if (String.IsNullOrEmpty(worksheet.Cells[ivRow, 6].Value as string))
                {
                    worksheet.Cells[ivRow, 6] = new Cell(dataObject.DateAdded);
                }
                worksheet.Cells[ivRow, 8] = new Cell(dataObject.AlbumPath);
                // The object's relative Path is appended to the fixed original-URL format.
                worksheet.Cells[ivRow, 9] = new Cell(string.Format(OrginalUrlPathFormat, dataObject.Path));
                ivRow++;
            }

            workbook.Worksheets.Add(worksheet);
            var fileNameDev = Path.Combine(filePath, "QuasaRo_kolumner_export_dev.xls");
            workbook.Save(fileNameDev);
            Console.WriteLine($"Created: {fileNameDev}");
        }
    }
}
