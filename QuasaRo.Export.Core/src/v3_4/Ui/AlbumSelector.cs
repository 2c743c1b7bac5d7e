/*
 * Loads album rows from a SQL Server table, gives each album a slash-separated path from the
 * parentless root down, and shows the hierarchy in a tree. Assigning ConnectionString drives it:
 * GetAlbums fills the shared _albumList, then UpdateUi rebuilds the tree from that same list.
 * Selecting a node stores its album for SelectedAlbum.
 */
namespace QuasaRo.Export.Core.v3_4.Ui
{
  using System.Collections.Generic;
  using System.Data.SqlClient;
  using System.Linq;
  using System.Windows.Forms;


  public partial class AlbumSelector : UserControl
  {
    private SqlConnection _connection;
    private List<Album> _albumList;
    private string _connectionString;
    private Album _selectedAlbum;


    /// <summary>
    /// Constructors
    /// </summary>
    public AlbumSelector()
    {
      InitializeComponent();
    }


    public string ConnectionString
    {
      get { return _connectionString; }
      set
      {
        // An empty value or the same string keeps the current connection; only a new non-empty
        // string replaces it.
        if (!string.IsNullOrEmpty(value) && !value.Equals(_connectionString))
        {
          _connectionString = value;
          _connection = new SqlConnection(_connectionString);
        }

        // Reloads the albums and rebuilds the tree on every assignment, even when the value is
        // unchanged or empty.
        GetAlbums();
        UpdateUi();
      }
    }


    public Album SelectedAlbum => _selectedAlbum;


    private void GetAlbums()
    {
      // Resetting first means a missing connection yields an empty list and an empty tree instead
      // of stale albums.
      _albumList = new List<Album>();

      if (_connection == null)
      {
        return;
      }

      try
      {
        _connection.Open();

        var sqlCommand = new SqlCommand("select AlbumName, Album_id, ParentAlbumId from dbo.IS_Albums", _connection);
        var sqlDataReader = sqlCommand.ExecuteReader();
        while (sqlDataReader.Read())
        {
          _albumList.Add(new Album
          {
            AlbumId = sqlDataReader.GetInt32(1),
            AlbumName = sqlDataReader["AlbumName"].ToString(),
            ParentAlbumId = sqlDataReader.GetNullableInt(2)
          });
        }
      }
      finally
      {
        _connection.Close();
      }

      // Only the first parentless album becomes the root; for example, root "Photos" gets
      // "/Photos" and its child "2020" gets "/Photos/2020". Other parentless albums and their
      // descendants keep no Path.
      var root = _albumList.FirstOrDefault(album => !album.ParentAlbumId.HasValue);
      if (root != null)
      {
        root.Path = "/" + root.AlbumName;
        SetAlbumPathOnChildren(root, _albumList);
      }
    }

    private void SetAlbumPathOnChildren(Album parent, List<Album> all)
    {
      foreach (var album in all.Where(album => album.ParentAlbumId == parent.AlbumId).ToList())
      {
        album.Path = parent.Path + "/" + album.AlbumName;
        SetAlbumPathOnChildren(album, all);
      }
    }

    private void UpdateUi()
    {
      treeView1.Nodes.Clear();
      var root = _albumList.FirstOrDefault(album => !album.ParentAlbumId.HasValue);
      if (root != null)
      {
        var rootNode = CreateTreeNode(root, _albumList);
        treeView1.Nodes.Add(rootNode);
      }
    }

    private TreeNode CreateTreeNode(Album parent, List<Album> all)
    {
      // Recurses depth-first from the root, so albums not reachable from it never appear in the
      // tree.
      var childTreeNodes = all.Where(album => album.ParentAlbumId == parent.AlbumId).Select(a => CreateTreeNode(a, all)).ToArray();
      return new TreeNode(parent.AlbumName, childTreeNodes) { Tag = parent };
    }

    private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
    {
      // Tag carries the Album attached in CreateTreeNode, so the cast recovers it.
      if (e.Node != null) _selectedAlbum = e.Node.Tag as Album;
    }
  }
}
