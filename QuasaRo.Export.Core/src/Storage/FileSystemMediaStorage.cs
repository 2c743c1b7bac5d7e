/*
 * Stores media under a root folder: each Store call can copy the source file to a relative
 * location and can append a metadata row for it. Each row holds six fixed values followed by
 * metadata values. Their columns follow the order in _metadataColumns, which grows across calls,
 * so SaveToFolder must run after every Store call for the header to cover all rows. GetMedia walks
 * a folder tree recursively and returns files whose extension marks them as media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.ContentTransfer.Common.Enviroment;
using QuasaRo.ContentTransfer.Common.Storage;
using log4net;
using QuasaRo.Export.Core.v3_4;

namespace QuasaRo.Export.Core.Storage
{
    public class FileSystemMediaStorage : IMediaStorage
    {
        /// <summary>
        /// Compared with lower-cased extensions, so every entry must stay lower case and include
        /// the leading dot.
        /// </summary>
        private static readonly string[] MediaExtensions = new[] {".jpg", ".jpeg", ".png", ".tif", ".gif", ".psd", ".pdf", ".eps"};
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemMediaStorage));

        /// <summary>
        /// Fixed leading columns of each row; their count offsets every metadata column index, and
        /// SaveToFolder's hard-coded widths assume exactly six.
        /// </summary>
        private static readonly string[] DefaultColumnNames = {"DataObjectId", "Name", "AlbumId", "AlbumPath", "DateAdded", "ExportedPath"};
        /// <summary>
        /// Metadata names in first-seen order, shared across every Store call; a name's index plus
        /// six is its zero-based column in every row.
        /// </summary>
        private readonly List<string> _metadataColumns = new List<string>();

        public IMetadataFileStorage MetadataFileStorage { get; set; }

        public bool ExportFiles { get; set; }

        public bool ExportMetadata { get; set; }

        public string RootPath { get; private set; }

        public FileSystemMediaStorage(string rootPath)
        {
            Log.Info("Setting rootpath to '" + rootPath + "'");
            RootPath = rootPath;
            // By default only metadata is exported; file copying must be turned on through
            // ExportFiles.
            ExportFiles = false;
            ExportMetadata = true;
        }

        /// <summary>
        /// The copy runs before the metadata step, so a failed copy throws before any row is
        /// recorded for that media.
        /// </summary>
        public void Store(IMedia data, string location)
        {
            if (ExportFiles)
            {
                SaveFile(data, location);
            }

            if (ExportMetadata)
            {
                SaveMetadata(data, location);
            }
        }

        private void SaveMetadata(IMedia data, string location)
        {
            // Without a metadata sink, metadata export is skipped silently even when
            // ExportMetadata is true.
            if (MetadataFileStorage == null)
            {
                return;
            }

            // Only DataObject supplies the fields that the fixed columns need, so any other media
            // type is rejected.
            var iv3Data = data as DataObject;

            if (iv3Data == null)
            {
                throw new NotSupportedException("Only supports metadata export from IV3 sources");
            }

            // Order must match DefaultColumnNames, and the last fixed value is the location passed
            // in, under ExportedPath.
            var rowData = new List<string>
            {
                iv3Data.DataObjectId.ToString(),
                iv3Data.Name,
                iv3Data.AlbumId.ToString(),
                iv3Data.AlbumPath,
                iv3Data.DateAdded,
                location
            };

            foreach (var metadata in iv3Data.MetaDatas)
            {
                // Example: if Color is the first name ever seen, it gets list index 0 and row
                // position 6; a later new name, Size, gets index 1 and position 7.
                var columnIndex = _metadataColumns.IndexOf(metadata.Name);
                if (columnIndex < 0)
                {
                    columnIndex = _metadataColumns.Count;
                    _metadataColumns.Add(metadata.Name);
                }
                columnIndex += DefaultColumnNames.Length;

                // Pads with nulls so that columns this object lacks stay empty; earlier rows stay
                // shorter than the final header when later names appear.
                while (rowData.Count <= columnIndex)
                {
                    rowData.Add(null);
                }

                // If one object repeats a metadata name, the last value overwrites the earlier
                // ones.
                rowData[columnIndex] = metadata.Value;
            }


            MetadataFileStorage.SaveMetadataRow(rowData);
        }

        public void SaveToFolder(string path)
        {
            if (MetadataFileStorage == null)
            {
                return;
            }

            // The header is the fixed names followed by every metadata name seen so far, matching
            // the positions used in SaveMetadata.
            var columnNames = new List<string>(DefaultColumnNames);
            columnNames.AddRange(_metadataColumns);

            MetadataFileStorage.SetHeaderRow(columnNames);
            // Column numbers here are 1-based, so with six fixed columns metadata spans 7 through
            // the total column count; with no metadata there is no such range.
            var firstMetadataCol = DefaultColumnNames.Length + 1;
            var lastMetadataCol = columnNames.Count;

            // Sets widths for the six fixed columns, all read-only; each call passes start column,
            // stop column, width and type.
            MetadataFileStorage.SetColumnInfo(1, 1, 6, ColumnType.Readonly);
            MetadataFileStorage.SetColumnInfo(2, 2, 16, ColumnType.Readonly);
            MetadataFileStorage.SetColumnInfo(3, 3, 6, ColumnType.Readonly);
            MetadataFileStorage.SetColumnInfo(4, 4, 19, ColumnType.Readonly);
            MetadataFileStorage.SetColumnInfo(5, 5, 11, ColumnType.Readonly);
            MetadataFileStorage.SetColumnInfo(6, 6, 19, ColumnType.Readonly);
            if (lastMetadataCol >= firstMetadataCol)
            {
                MetadataFileStorage.SetColumnInfo(firstMetadataCol, lastMetadataCol, 19, ColumnType.Metadata);
            }

            MetadataFileStorage.SaveToFolder(path);
        }

        /// <summary>
        /// Copies the media's physical file to RootPath combined with location, creating folders as
        /// needed.
        /// </summary>
        private void SaveFile(IMedia data, string location)
        {
            var sourceFile = data.PhysicalPath;
            if (sourceFile == null)
            {
                Log.Error("A dataobject is missing a physical path.");
                throw new ApplicationException("Parameter: data, has invalid data.");
            }

            if (string.IsNullOrEmpty(RootPath))
            {
                throw new ApplicationException("Parameter: location, has invalid data - it should be a string");
            }

            sourceFile = Path.GetFullPath(sourceFile);
            // Normalizes RootPath in place, so later GetMedia calls also use the absolute path.
            RootPath = Path.GetFullPath(RootPath);
            
            var file = new FileInfo(sourceFile);
            if (!file.Exists)
            {
                Log.Error("The source file, " + sourceFile + "' doesn't exist.");
                throw new ApplicationException("The source file doesn't exist.");
            }

            // Path.Combine returns location alone when location is rooted; otherwise the
            // destination lies under the root.
            var destFile = Path.Combine(RootPath, location);
            var destDir = Path.GetDirectoryName(destFile);
            if (string.IsNullOrEmpty(destDir))
            {
                throw new ApplicationException("Cannot create directory calculated from workpath " + RootPath + " " + location);
            }
            // Creates every missing parent folder and does nothing for folders that already exist.
            Directory.CreateDirectory(destDir);

            // CopyTo without the overwrite flag throws IOException when the destination file
            // already exists.
            file.CopyTo(destFile);

            Log.Info("Media: '" + Path.GetFileName(sourceFile) + "' was stored as '" + destFile + "'.");
        }

        /// <summary>
        /// Depth-first walk: it adds files from the current folder first, then the results for each
        /// subfolder, appending the subfolder name to location.
        /// </summary>
        public IEnumerable<IMedia> GetMedia(string location, ref Exception lastException)
        {
            var returnList = new List<IMedia>();
            Log.Info("Extracting media @ root '" + RootPath + "', location '" + location + "'");
            // Trims trailing separators from both parts and joins them with one separator; for
            // example, root "out/" and location "a/" give "out/a" when the separator is "/".
            var rootPath = RootPath.TrimEnd(PlatformIndependantConstants.DirectorySeparatorChar) +
                           PlatformIndependantConstants.DirectorySeparatorChar +
                           location.TrimEnd(PlatformIndependantConstants.DirectorySeparatorChar);
            Log.Info("Using path '" + rootPath + "'");
            var initialDir = new DirectoryInfo(rootPath);
            var initialSubDirs = initialDir.EnumerateDirectories().ToList();
            // ToLower makes the extension match case-insensitive; files with any other extension
            // are left out.
            returnList.AddRange(initialDir.EnumerateFiles().Where(f => MediaExtensions.Contains(f.Extension.ToLower())).Select(e => new MediaFile(e.FullName)));

            if (initialSubDirs.Any())
            {
                foreach (var dir in initialSubDirs)
                {
                    var newLocation = Path.Combine(location, dir.Name);
                    returnList.AddRange(GetMedia(newLocation, ref lastException));
                }
            }

            return returnList;
        }
    }
}
