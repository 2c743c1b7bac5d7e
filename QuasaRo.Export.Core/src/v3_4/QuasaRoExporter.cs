/*
 * Exports media from an image database over SQL Server: it loads data objects, loads the albums
 * and their slash-separated paths, attaches each object's album path, and loads each object's
 * metadata. It then passes the whole list to a data storage and each object to a media storage. An
 * optional single album narrows the object query and replaces the album query with that album
 * alone. The shared connection is opened and closed around each query, so none of the steps leaves
 * it open. During the media loop, failures are logged per object and the loop continues. Progress
 * moves through 0, 2, 3 and 5, then climbs from 5 towards 100.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data.SqlClient;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.Export.Core.v3_4
{
    /// <summary>
    /// Path is not a database column. It is built by _innerExportAlbums from the parent chain, or
    /// supplied by the caller when a single album is exported.
    /// </summary>
    public class Album
    {
        public int AlbumId { get; set; }

        public string AlbumName { get; set; }

        public int? ParentAlbumId { get; set; }

        public string Path { get; set; }
    }


    /// <summary>
    /// A row from IS_DataObjects. AlbumPath and MetaDatas stay unset until Export runs SetAlbumPath
    /// and _innerExportMetaData on it.
    /// </summary>
    public class DataObject : QuasaRo.ContentTransfer.Common.Storage.IMedia
    {
        public string Path { get; set; }

        public int? AlbumId { get; set; }

        public int DataObjectId { get; set; }

        public string Name { get; set; }

        public List<MetaData> MetaDatas { get; set; }

        public string AlbumPath { get; set; }

        public string DateAdded { get; set; }

        /// <summary>
        /// This value is static and shared by every object. Export sets it from MediaPath before
        /// the media loop.
        /// </summary>
        public static string MediaBasePath { get; set; }

        public string ExportPath
        {
            get
            {
                // Turns, for example, "/Root/Sub" into "Root\Sub". AlbumPath must be set first,
                // since it stays null for objects whose album was not found.
                return AlbumPath.Replace("/", "\\").Trim('\\');
            }
        }

        public string PhysicalPath => System.IO.Path.Combine(MediaBasePath, Path);
    }

    /// <summary>
    /// The data objects of one export, as handed to an IMediaDataStorage.
    /// </summary>
    public class DataObjectList : List<DataObject>, IMediaData
    {
    }

    public class QuasaRoExporter : QuasaRoMediaExporter
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(QuasaRoExporter));

        /// <summary>
        /// When set, only this album's objects are queried, and its Path is used exactly as given.
        /// </summary>
        private readonly Album _singleAlbum;

        public QuasaRoExporter(string connectionString, string ivMediaPath, Album album = null) : base(connectionString, ivMediaPath)
        {
            _singleAlbum = album;
        }

        public IProgressReporter ProgressReporter { get; set; }

        /// <summary>
        /// Order matters here. Albums need their paths before SetAlbumPath runs, and metadata must
        /// be loaded before the data storage sees the objects.
        /// </summary>
        public override void Export(IMediaDataStorage dataStorage, IMediaStorage mediaStorage)
        {
            Exception lastError = null;
            ReportProgress(0);
            var dataObjects = _innerExportDataObjects();
            ReportProgress(2);
            Log.Info("Found " + dataObjects.Count + " dataobjects");

            var albums = _innerExportAlbums();
            ReportProgress(3);
            Log.Info("Found " + albums.Count + " albums");

            // An object whose album id matches no loaded album keeps a null AlbumPath, and it
            // fails the check in the media loop.
            foreach (var dataObject in dataObjects)
            {
                SetAlbumPath(dataObject, albums);
            }

            ReportProgress(5);
            _innerExportMetaData(dataObjects);
            // A null data storage skips this step. The location passed is always the empty string.
            dataStorage?.Store(dataObjects, string.Empty);

            if (mediaStorage != null)
            {
                // The media loop uses the progress range 5 to 100, after the 5% already reported.
                var progressCalculator = new ProgressCalculator(5, 100);
                Log.Info("Exporting mediafiles from QuasaRo 3...");
                // This lets PhysicalPath resolve each object against this exporter's media folder.
                DataObject.MediaBasePath = MediaPath;

                for (var index = 0; index < dataObjects.Count; index++)
                {
                    var dataObject = dataObjects[index];
                    string exportPath = null;

                    try
                    {
                        // These checks throw into the catch below, so a bad object is logged and
                        // skipped rather than ending the export.
                        if (dataObject == null)
                        {
                            throw new ApplicationException("dataobject is null");
                        }

                        if (dataObject.AlbumPath == null)
                        {
                            throw new ApplicationException("dataobject.AlbumPath is null " + dataObject.AlbumId);
                        }

                        if (dataObject.Name == null)
                        {
                            throw new ApplicationException("dataobject.Name is null");
                        }

                        // For example, AlbumPath "/Root/Sub" and Name "a:b.jpg" give
                        // "Root\Sub\a_b.jpg". ':' is removed from both parts, and the name also
                        // loses any separators.
                        exportPath = Path.Combine(PathUtil.RemoveIllegalPathChars(dataObject.AlbumPath.Replace("/", "\\").Trim('\\')),
                            PathUtil.RemoveIllegalFilenameChars(dataObject.Name));
                        mediaStorage.Store(dataObject, exportPath);

                        // Progress is taken before the index advances, so with 4 objects, index 2
                        // reports 52 and the loop itself never reports 100.
                        ReportProgress(progressCalculator.CalculateProgress(100.0 * index / dataObjects.Count));
                    }
                    catch (Exception ex)
                    {
                        // exportPath is still null when a check failed before the path was built.
                        Log.Error(string.Format("Failure: dataobject:{0} at {1}.", (dataObject == null ? default(int?) : dataObject.DataObjectId), exportPath), ex);
                        // Only the last error is kept, and it only selects the final log message.
                        // Export never rethrows it.
                        lastError = ex;
                    }
                }
            }

            if (lastError != null)
                Log.Info("Exporter terminated with some errors. Please review the logs above or the logfile, QuasaRoExporterLog.txt.");
            else
                Log.Info("Exporter terminated successfully!");
        }

        private void ReportProgress(int percentProgress)
        {
            ProgressReporter?.ReportProgress(percentProgress);
        }

        /// <summary>
        /// Runs one query per object, opening and closing the shared connection each time, so N
        /// objects cost N round trips.
        /// </summary>
        private void _innerExportMetaData(IEnumerable<DataObject> dataObjects)
        {
            Log.Info("Getting all metadata");
            foreach (var d in dataObjects)
            {
                connection.Open();

                // Every object gets a fresh, non-null list even when it has no metadata rows.
                d.MetaDatas = new List<MetaData>();
                var cmd = new SqlCommand(
                    @"select MetaData, MetaDataValue from dbo.IS_MetaDataLinkDataObjects a
                    INNER JOIN dbo.IS_MetaData m ON m.MetaData_id = a.MetaData_id
                    where DataObject_id = @dataobjectid", this.connection);
                cmd.Parameters.Add("@dataobjectid", System.Data.SqlDbType.Int).Value = d.DataObjectId;
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    d.MetaDatas.Add(new MetaData()
                    {
                        Name = reader["MetaData"].ToString(),
                        Value = reader["MetaDataValue"].ToString()
                    });
                }
                this.connection.Close();
            }
        }

        private List<Album> _innerExportAlbums()
        {
            var albumList = new List<Album>();

            // The single album is returned without querying, and its Path is not recomputed.
            if (_singleAlbum != null)
            {
                Log.Info("Using selected Album: '" + _singleAlbum.Path + "'.");
                albumList.Add(_singleAlbum);
                return albumList;
            }

            Log.Info("Getting all Albums!");
            connection.Open();
            var albumCmd = new SqlCommand("select AlbumName, Album_id, ParentAlbumId from dbo.IS_Albums", this.connection);
            var albumReader = albumCmd.ExecuteReader();
            while (albumReader.Read())
            {
                albumList.Add(new Album
                {
                    AlbumId = albumReader.GetInt32(1),
                    AlbumName = albumReader["AlbumName"].ToString(),
                    ParentAlbumId = albumReader.GetNullableInt(2)
                });
            }
            connection.Close();

            // Only the first album without a parent becomes the root. For example, root "Images"
            // gets "/Images" and its child "Cars" gets "/Images/Cars". Albums outside that tree
            // keep a null Path.
            var root = albumList.FirstOrDefault((album) => !album.ParentAlbumId.HasValue);
            if (root != null)
            {
                root.Path = "/" + root.AlbumName;
                SetAlbumPathOnChildren(root, albumList);
            }

            return albumList;
        }

        void SetAlbumPathOnChildren(Album parent, List<Album> all)
        {
            // The recursion walks the tree depth-first. ToList takes the children before the
            // recursive calls run.
            foreach (var album in all.Where((album) => album.ParentAlbumId == parent.AlbumId).ToList())
            {
                album.Path = parent.Path + "/" + album.AlbumName;
                SetAlbumPathOnChildren(album, all);
            }
        }

        private DataObjectList _innerExportDataObjects()
        {
            var dataObjects = new DataObjectList();

            using (var cmd = connection.CreateCommand())
            {
                // Without a single album, every data object is loaded, whatever album it belongs
                // to.
                cmd.CommandText = "select Path, Album_id, DataObject_id, Name, DateAdded from dbo.IS_DataObjects";

                if (_singleAlbum != null)
                {
                    cmd.CommandText += " where Album_id=@albumid";
                    cmd.Parameters.Add("@albumid", System.Data.SqlDbType.Int).Value = _singleAlbum.AlbumId;
                    Log.Info("Getting dataobjects from album " + _singleAlbum.AlbumId);
                }
                else
                {
                    Log.Info("Getting all dataobjects!");
                }

                try
                {
                    connection.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            dataObjects.Add(new DataObject
                            {
                                AlbumId = reader.GetNullableInt(1),
                                DataObjectId = reader.GetInt32(2),
                                Path = reader["Path"].ToString(),
                                Name = reader["Name"].ToString(),
                                DateAdded = reader["DateAdded"].ToString()
                            });
                        }
                    }
                }
                finally
                {
                    // The connection is closed even when the query or reading throws.
                    connection.Close();
                }
            }

            return dataObjects;
        }

        public static void SetAlbumPath(DataObject dataObject, List<Album> albums)
        {
            // SingleOrDefault throws if two albums share an id. An object with a null AlbumId
            // matches no album.
            var album = albums.SingleOrDefault(x => x.AlbumId == dataObject.AlbumId);
            if (album == null)
            {
                Log.Debug("Cannot find album " + dataObject.AlbumId);
                return;
            }
            dataObject.AlbumPath = album.Path;
        }

        public static class PathUtil
        {
            /// <summary>
            /// A regex character class of ':' plus the platform's invalid path characters, each
            /// escaped, with '/' left out. Backslash is not among the invalid path characters, so
            /// separators survive.
            /// </summary>
            static readonly string IllegalPathCharRex = "[:" + Path.GetInvalidPathChars().Where(c => c != '/').Select(c => Regex.Escape(c.ToString())).Aggregate((a, b) => a + b) + "]";
            /// <summary>
            /// Invalid file name characters include both slash kinds, so a cleaned name cannot add
            /// directory levels.
            /// </summary>
            static readonly string IllegalFilenameCharRex = "[" + Path.GetInvalidFileNameChars().Select(c => Regex.Escape(c.ToString())).Aggregate((a, b) => a + b) + "]";

            public static string RemoveIllegalFilenameChars(string s)
            {
                return Regex.Replace(s, IllegalFilenameCharRex, "_");
            }

            public static string RemoveIllegalPathChars(string s)
            {
                // Null and empty values are returned unchanged, since Regex.Replace rejects a null
                // input.
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                return Regex.Replace(s, IllegalPathCharRex, "_");
            }

        }
    }
}
