/*
 * Reads an Excel workbook row by row and saves each row as a MediaItem with its name, vault,
 * categories and metadata. Start first validates the header row. Column A must be Id, and Name,
 * Vault and Categories must follow in that order. Every titled column after Categories becomes a
 * metadata field. Data rows are read and saved in blocks of 50. If saving a block fails, its items
 * are saved one at a time, so a bad row only costs itself. The private helpers check and find
 * headers and turn column numbers into Excel letters for log and error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core;
using QuasaRo.Import.Core.Models;
using ExcelMediaImporter.Common.Excel;
using ExcelMediaImporter.Common.Jobs;
using Microsoft.Office.Interop.Excel;

namespace ExcelMediaImporter.Jobs
{
    /// <summary>
    /// JobEngine calls Prepare on the calling thread and then runs Start on a background worker, so
    /// this class only needs InputFile to be set before Run.
    /// </summary>
    public class ImportMetadataJob : IJob
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ImportMetadataJob));

        public string InputFile { get; set; }

        public void Start()
        {
            // This check runs before Excel is started, so a bad path fails fast and nothing needs
            // to be cleaned up.
            if (!System.IO.File.Exists(InputFile))
            {
                throw new System.IO.FileNotFoundException("File does not exists", InputFile);
            }

            // The using block disposes the workbook even when a header check or a save throws out
            // of Start.
            using (var excelWorkbook = new ExcelWorkbook(InputFile))
            {
                Log.Debug("Starting Metadata import job");

                var helper = new IVHelper(null);
                SystemTrayModel.InformUser("Starting up Excel");
                Worksheet xlWorksheet;
                // Any failure to get a sheet named Import is swallowed, and the first sheet is
                // used instead.
                try
                {
                    xlWorksheet = excelWorkbook.GetWorksheet("Import");
                }
                catch (Exception)
                {
                    xlWorksheet = excelWorkbook.GetWorksheet(1);
                }
                if (xlWorksheet == null)
                    throw new ApplicationException("Could not open sheet from workbook!");

                // The last used cell sets both the width of the header row and the last data row,
                // so stray formatting far out in the sheet widens or lengthens the scan.
                var lastCell = xlWorksheet.Cells.SpecialCells(XlCellType.xlCellTypeLastCell, Type.Missing);
                var headers = xlWorksheet.GetValues(1, 1, 1, lastCell.Column);

                // Id must be in column 1. Each later column is searched only to the right of the
                // one before it, so headers placed out of order fail with a lookup error.
                EnsureColumn(headers, 1, "Id");
                var nameCol = FindColumn(headers, 2, "Name");
                var vaultCol = FindColumn(headers, nameCol + 1, "Vault");
                var categoriesCol = FindColumn(headers, vaultCol + 1, "Categories");

                // Columns between the fixed headers are ignored. Metadata runs from the column
                // after Categories to the last used column.
                int startMetadata = categoriesCol+1;
                var metadataFields = new Dictionary<int, string>();
                for (int c = startMetadata; c <= lastCell.Column; c++)
                {
                    var fieldName = headers[1, c] as string;
                    // Header cells that are not strings, blank or numeric, are skipped, so their
                    // columns are never imported.
                    if (fieldName != null)
                    {
                        // Keys are column numbers, so duplicate header names are allowed here.
                        // When values are collected, the later column overwrites the earlier one
                        // under the shared name.
                        metadataFields.Add(c, fieldName.Trim());
                    }
                }

                Log.Info($"Import sheet analyzed: Id ({GetExcelColumnName(1)}), Name ({GetExcelColumnName(nameCol)}), Vault ({GetExcelColumnName(vaultCol)}), Categories ({GetExcelColumnName(categoriesCol)}), Metadata ({GetExcelColumnName(startMetadata)} to {GetExcelColumnName(lastCell.Column)})");

                int batchSize = 50;
                for (int row = 2; row <= lastCell.Row; )
                {
                    // Example with the last row at 120: the blocks are rows 2–51, 52–101 and
                    // 102–120.
                    int lastRow = Math.Min(lastCell.Row, row + batchSize-1);
                    var values = xlWorksheet.GetValues(row, 1, lastRow, lastCell.Column);

                    var batch = new List<MediaItem>();
                    var batchRows = new List<int>();
                    for (int r = 0; r < values.GetLength(0); r++)
                    {
                        int excelRow = row + r;
                        // Rows are indexed from the array's lower bound, while columns use the
                        // sheet's 1-based column numbers directly, just as headers[1, c] does.
                        var offsetRow = values.GetLowerBound(0) + r;
                        // Row 2 is reported as item 1, because the header row is not counted.
                        SystemTrayModel.InformUser($"Processing item {excelRow-1}");
                        try
                        {
                            var idValue = values[offsetRow, 1];
                            // A row with an empty Id is skipped with no warning, so blank lines
                            // inside the sheet are harmless.
                            if (idValue == null) continue;

                            int id;
                            // The cell's text is trimmed and then parsed, so an integer stored as
                            // text or as a number works, but something like "4.5" is rejected.
                            if (!int.TryParse(idValue.ToString().Trim(), out id))
                            {
                                throw new ApplicationException("Cannot parse Id column");
                            }
                            // A Name cell holding a number rather than text becomes null here and
                            // is reported as empty.
                            var name = values[offsetRow, nameCol] as string;
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                throw new ApplicationException("Name cannot be empty");
                            }
                            else
                            {
                                name = name.Trim();
                                // The 250-character limit counts the name after trimming.
                                if (name.Length > 250)
                                {
                                    throw new ApplicationException("Name cannot be longer than 250 characters");
                                }
                            }
                            int? vaultId = null;
                            var vault = values[offsetRow, vaultCol] as string;
                            // With no vault text, or a vault cell that is not text, vaultId stays
                            // null and the item is saved with VaultId 0.
                            if (!string.IsNullOrEmpty(vault))
                            {
                                vault = vault.Trim();
                                if (vault.Length > 255)
                                {
                                    throw new ApplicationException("Vault name is too long, max 255 characters");
                                }

                                // EnsureVault runs for every row that has a vault, before the
                                // row's other fields have been checked.
                                vaultId = helper.EnsureVault(vault);
                            }

                            var categoriesStr = values[offsetRow, categoriesCol] as string;
                            var categories = helper.CategoryHelper.ParseCategories(categoriesStr);
                            var metadataValues = new Dictionary<string, object>();
                            // Every metadata column is included, and empty cells go in as null
                            // values, so CreateMetadataList sees each field for each row.
                            foreach (var col in metadataFields.Keys)
                            {
                                var col_name = metadataFields[col];
                                var col_value = values[offsetRow, col];
                                metadataValues[col_name] = col_value;
                            }
                            var metaData = helper.CreateMetadataList(metadataValues);
                            var mediaItem = new MediaItem()
                            {
                                Id = id,
                                Name = name,
                                VaultId = vaultId.GetValueOrDefault()
                            };
                            if (categories != null)
                            {
                                mediaItem.Categories = categories.ToList();
                            }

                            if (metaData != null)
                            {
                                mediaItem.Metadata = metaData.ToList();
                            }
                            batch.Add(mediaItem);
                            batchRows.Add(excelRow);
                        }
                        catch (Exception exception)
                        {
                            // The failed row is left out of the block and only logged, and the
                            // remaining rows still go on to be saved.
                            Log.Warn($"Failed parsing asset at row {excelRow}.\n\t" + exception.Message);
                            continue;
                        }
                    }

                    // ValidateMetadataMandatory lets the server reject items that lack mandatory
                    // metadata, which the per-item error handling below recognises.
                    var saveOptions = MediaServiceSaveOptions.SaveMetadata | MediaServiceSaveOptions.SaveCategories |
                                      MediaServiceSaveOptions.ValidateMetadataMandatory;
                    Log.Info($"Saving {batch.Count} items of {values.GetLength(0)} excel rows ({row}-{row + values.GetLength(0)}).");
                    SystemTrayModel.InformUser("Saving row " + row + "-" + (row + values.GetLength(0)));
                    bool savedBatch = false;
                    // The whole block is tried in one call first. Any exception, whatever its
                    // type, leads to the one-by-one fallback.
                    try
                    {
                        helper.MediaService.Save(batch, saveOptions);
                        savedBatch = true;
                    }
                    catch
                    {
                        Log.Debug("Failed to save batch, will try to save each item individually.");
                    }

                    if (!savedBatch)
                    {
                        // batchRows parallels batch by index, so each failure can still be traced
                        // to its Excel row.
                        for (int r = 0; r < batch.Count; r++)
                        {
                            int excelRow = batchRows[r];
                            SystemTrayModel.InformUser("Saving row " + excelRow);
                            var mediaItem = batch[r];
                            try
                            {
                                helper.MediaService.Save(new List<MediaItem>() {mediaItem}, saveOptions);
                            }
                            catch (Exception e)
                            {
                                string message = e.GetMessageTree();
                                // Only the inner exception is inspected. Any other failure keeps
                                // the generic message from GetMessageTree.
                                var serverEx = e.InnerException as QuasaRoServerException;
                                if (serverEx != null)
                                {
                                    // The cause is found by matching text in the server's stack
                                    // trace.
                                    if (serverEx.ServerStackTrace.Contains("ValidateMandatoryMetadataForItem"))
                                    {
                                        var vault = helper.GetVault(mediaItem.VaultId);
                                        // If the vault cannot be loaded, missingMetadata is null,
                                        // the comparison below is false, and the generic message
                                        // is kept.
                                        var missingMetadata = vault?.MetadataDefinitions.Where(m => m.IsMandatory)
                                            .Where(m =>
                                                mediaItem.Metadata.Any(md =>
                                                    md.MetadataDefinitionId == m.MetadataDefinition.Id && md.IsNull));
                                        if (missingMetadata?.Count() > 0)
                                        {
                                            // Aggregate never sees an empty sequence, because the
                                            // Count check above requires at least one entry. Names
                                            // are joined with commas.
                                            message =
                                                "The following metadata is mandatory and is missing values: " +
                                                missingMetadata.Select(m => m.MetadataDefinition.Name)
                                                    .Aggregate((a, b) => a + "," + b);
                                        }
                                    }
                                    else if (serverEx.ServerStackTrace.Contains(
                                        "MediaItemRepository.UpdateVault"))
                                    {
                                        // media item has been deleted
                                        var check = helper.Client.Load<MediaItem>(mediaItem.Id)
                                            .SingleOrDefault();
                                        // This message replaces the generic one only when loading
                                        // the item by Id returns nothing.
                                        if (check == null)
                                        {
                                            message = "The MediaItem has been deleted on the server and cannot be updated";
                                        }
                                    }
                                }
                                Log.Warn($"Failed saving asset with id {mediaItem.Id}\n\t" + message);
                            }
                        }
                    }

                    // The row index advances by the number of rows actually read, so the last
                    // partial block ends the loop.
                    row += values.GetLength(0);
                }

            }
        }

        // columnNumber is 1 based
        private void EnsureColumn(object[,] headers, int col, string expectedValue)
        {
            // The match is exact and case-sensitive on the raw cell value, so a header with extra
            // spaces fails.
            if (!Equals(headers[1, col], expectedValue))
            {
                throw new ApplicationException(GetExcelColumnName(col) + " column in import excel should contain the " + expectedValue + " column");
            }
        }

        private int FindColumn(object[,] headers, int startCol, string headerValue)
        {
            int len = headers.GetLength(1);
            // The loop runs up to GetLength(1) inclusive, which relies on the header array being
            // 1-based in its columns.
            for (int i = startCol; i <= len; i++)
            {
                if (Equals(headers[1, i], headerValue))
                {
                    return i;
                }
            }

            throw new ApplicationException("Cannot find column named " + headerValue + " in import excel sheet. Started searched columns " + GetExcelColumnName(startCol) + " to " +
                                           GetExcelColumnName(len));
        }

        /// <summary>
        /// Example: 28 gives modulo 1, so 'B', then dividend 1 gives modulo 0, so 'A', producing
        /// "AB". 26 gives "Z". Zero or negative input gives an empty string.
        /// </summary>
        private string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = ((dividend - modulo) / 26);
            }

            return columnName;
        }

        public bool Prepare()
        {
            // There is no confirmation step, so JobEngine always goes on to run Start.
            return true;
        }
    }
}
