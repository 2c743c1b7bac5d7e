/*
 * Contract for a tabular metadata sink: it receives rows one at a time, then the header, the
 * column layout and a final write to a folder.
 */
using System.Collections.Generic;

namespace QuasaRo.Export.Core.Storage
{
    public enum ColumnType
    {
        Readonly,
        Metadata
    }

    public interface IMetadataFileStorage
    {
        void SaveMetadataRow(List<string> row);
        void SetHeaderRow(List<string> headings);
        void SetColumnInfo(int startCol, int stopCol, int width, ColumnType type);
        void SaveToFolder(string path);
    }
}
