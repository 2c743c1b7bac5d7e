using System.Collections.Generic;
using ExcelMediaImporter.Common.Excel;
using Microsoft.Office.Interop.Excel;
using QuasaRo.Export.Core.Presets;

namespace QuasaRo.Import.Core.Models
{
    /// <summary>
    /// One row of the Export sheet: Id, Name, Vault; the ExportedMediaName column, when there is
    /// one, names the exported file instead of Name.
    /// </summary>
    public class ExportJob
    {
        public int MediaId { get; set; }
        public string MediaName { get; set; }
        public string VaultName { get; set; }
        public string TargetFileName { get; set; }

        public ExportJob(Range row, int exportedMediaNameColumn)
        {
            MediaId = int.Parse(((Range)row.Cells[1, 1]).GetValue());
            MediaName = ((Range)row.Cells[1, 2]).GetValue();
            VaultName = ((Range)row.Cells[1, 3]).GetValue();
            if (exportedMediaNameColumn > 0)
            {
                MediaName = ((Range)row.Worksheet.Cells[row.Row, exportedMediaNameColumn]).GetValue() ?? MediaName;
            }
        }
    }

    public class ExportJobInfo
    {
        public int MaxNumberOfMedia { get; set; }
        public List<ExportJob> ExportJobList { get; } = new List<ExportJob>();
        public PresetDocumentV1 Preset { get; set; } = new PresetDocumentV1().SetDefaultValues();
    }
}
