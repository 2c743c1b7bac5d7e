/*
 * Collects metadata rows in memory as comma-separated lines and writes them, with one header line,
 * to a metadata.csv file in a chosen folder. SetHeaderRow and SaveMetadataRow may be called in any
 * order, because nothing is written until SaveToFolder runs.
 */
using QuasaRo.Export.Core.v3_4;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuasaRo.Export.Core.Storage
{
    public class CsvMetadataStorage : IMetadataFileStorage
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CsvMetadataStorage));

        private readonly List<string> _dataRows = new List<string>();
        private string _headerRow;

        public void SaveMetadataRow(List<string> row)
        {
            _dataRows.Add(ToCsvRow(row));
        }

        public void SetHeaderRow(List<string> headings)
        {
            _headerRow = ToCsvRow(headings);
        }

        internal static string ToCsvRow(IEnumerable<string> columns)
        {
            // Aggregate without a seed throws InvalidOperationException on an empty sequence, so
            // at least one column is required.
            return columns.Select(QuoteIfNeeded).Aggregate((a, b) => a + "," + b);
        }

        internal static string QuoteIfNeeded(string s)
        {
            // Null and empty values both become an empty field, so the two cannot be told apart in
            // the output.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Only values that hold a comma, CR, LF or double quote are quoted; for example, a"b
            // becomes "a""b".
            if (!Regex.IsMatch(s, "[,\r\n\"]"))
            {
                return s;
            }

            return "\"" + Regex.Replace(s, "\"", "\"\"") + "\"";
        }

        public void SetColumnInfo(int startCol, int stopCol, int width, ColumnType type)
        {
        }

        public void SaveToFolder(string path)
        {
            var filePath = Path.Combine(path, "metadata.csv");
            // File.CreateText overwrites an existing metadata.csv.
            using (var sw = File.CreateText(filePath))
            {
                // If SetHeaderRow was never called, the null header writes an empty first line.
                sw.WriteLine(_headerRow);
                foreach (var dataRow in _dataRows)
                {
                    sw.WriteLine(dataRow);
                }

            }
            Log.Debug("Saved metadata csv file "+ filePath);
        }
    }
}
