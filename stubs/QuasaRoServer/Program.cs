// Stand-in for the QuasaRo media server (see README, "Stand-ins"), for the importer's jobs and tests.
// Run: mono QuasaRoServer.exe <URL prefix on 127.0.0.1, e.g. http://127.0.0.1:8085/> <seed.json>
// Service calls: POST <API URL>service/method (e.g. http://127.0.0.1:8085/apiv2/mediaservice/find) with
// the arguments as a JSON object and the client's Authorization header; answers JSON, an error as
// {Message, ServerStackTrace} with status 500 (401 without valid credentials).
// Content: <base>id/format/file name, where base is the query's MediaUrlBase or else the API URL +
// "mediastreamservice/"; credentials also by the IVAuthorization header or query parameter; HEAD and
// single byte ranges served.
// State lives in memory only, seeded from the JSON file (client credentials, metadata definitions,
// vaults with their definitions and whether mandatory, categories); media come by upload.
// Not applied: ExportMetadataEffect (no metadata is embedded in rendered files), sharing (Populate.Shared),
// effects other than ResizeEffect (the last one counts; fits the image in its box), output other than JPEG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;

namespace QuasaRoServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: QuasaRoServer.exe <URL prefix on 127.0.0.1> <seed.json>");
                return 2;
            }
            var server = new Server(JsonConvert.DeserializeObject<Seed>(File.ReadAllText(args[1])));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
            listener.Start();
            Console.WriteLine("QuasaRoServer listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    server.Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }
    }

    internal class Seed
    {
        public Dictionary<string, string> Clients { get; set; }
        public List<MetadataDefinition> MetadataDefinitions { get; set; }
        public List<SeedVault> Vaults { get; set; }
        public List<string> Categories { get; set; }
    }

    internal class SeedVault
    {
        public string Name { get; set; }
        /// <summary>Definition name, and whether it is mandatory in this vault.</summary>
        public Dictionary<string, bool> Metadata { get; set; }
    }

    internal class StoredItem
    {
        public int Id;
        public string Name;
        public string FileName;
        public int VaultId;
        public string ContentType;
        public byte[] Content;
        public List<int> CategoryIds = new List<int>();
        public Dictionary<int, string> Metadata = new Dictionary<int, string>();

        public StoredItem Copy()
        {
            var copy = (StoredItem)MemberwiseClone();
            copy.CategoryIds = new List<int>(CategoryIds);
            copy.Metadata = new Dictionary<int, string>(Metadata);
            return copy;
        }
    }

    internal class MediaItemRepository
    {
        private readonly SortedDictionary<int, StoredItem> _items = new SortedDictionary<int, StoredItem>();

        public IEnumerable<StoredItem> All => _items.Values;

        public StoredItem Get(int id)
        {
            StoredItem item;
            return _items.TryGetValue(id, out item) ? item : null;
        }

        public StoredItem Add(StoredItem item)
        {
            item.Id = _items.Count == 0 ? 1 : _items.Keys.Max() + 1;
            _items[item.Id] = item;
            return item;
        }

        public void Put(StoredItem item)
        {
            _items[item.Id] = item;
        }

        /// <summary>A copy of the stored item moved to the vault (kept where it is for 0), to be put back when saved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StoredItem UpdateVault(int id, int vaultId)
        {
            var stored = Get(id);
            if (stored == null)
            {
                throw new InvalidOperationException("Media item " + id + " does not exist");
            }
            var draft = stored.Copy();
            if (vaultId != 0)
            {
                draft.VaultId = vaultId;
            }
            return draft;
        }
    }

    internal class Server
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".pdf", "application/pdf" },
            { ".txt", "text/plain" }, { ".mp4", "video/mp4" }
        };

        private readonly JsonSerializer _json = JsonSerializer.Create(RestJson.Settings);
        private readonly HashSet<string> _tokens;
        private readonly List<MetadataDefinition> _definitions;
        private readonly List<Vault> _vaults = new List<Vault>();
        private readonly List<Category> _categories = new List<Category>();
        private readonly MediaItemRepository _items = new MediaItemRepository();
        /// <summary>The paths under which content URLs were handed out.</summary>
        private readonly HashSet<string> _mediaBasePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Server(Seed seed)
        {
            _tokens = new HashSet<string>(seed.Clients.Select(c => new AuthUtil(c.Key, c.Value).GetAuthToken()));
            _definitions = seed.MetadataDefinitions;
            for (int i = 0; i < _definitions.Count; i++)
            {
                _definitions[i].Id = i + 1;
            }
            foreach (var vault in seed.Vaults)
            {
                var created = CreateVault(vault.Name);
                created.MetadataDefinitions.AddRange(vault.Metadata.Select(m => new VaultMetadataDefinition
                {
                    MetadataDefinition = _definitions.Single(d => d.Name == m.Key),
                    IsMandatory = m.Value
                }));
            }
            seed.Categories.ForEach(c => FindOrCreateCategory(c));
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            var basePath = _mediaBasePaths.FirstOrDefault(b => path.StartsWith(b, StringComparison.OrdinalIgnoreCase));
            if (basePath != null)
            {
                var query = request.Url.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2))
                    .FirstOrDefault(p => p.Length == 2 && p[0] == "IVAuthorization");
                var token = request.Headers["Authorization"] ?? request.Headers["IVAuthorization"]
                    ?? (query == null ? null : Uri.UnescapeDataString(query[1]));
                if (Authorize(context, token))
                {
                    ServeContent(context, path.Substring(basePath.Length).Split('/'));
                }
                return;
            }
            if (!Authorize(context, request.Headers["Authorization"]))
            {
                return;
            }
            var segments = request.Url.Segments;
            if (segments.Length < 3)
            {
                WriteJson(context, 404, new { Message = "No service at " + path, ServerStackTrace = "" });
                return;
            }
            var apiUrl = request.Url.GetLeftPart(UriPartial.Authority) + string.Concat(segments.Take(segments.Length - 2));
            try
            {
                JObject args;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    args = JObject.Parse(reader.ReadToEnd());
                }
                var method = (segments[segments.Length - 2] + segments[segments.Length - 1]).ToLowerInvariant();
                WriteJson(context, 200, Call(method, args, apiUrl + "mediastreamservice/"));
            }
            catch (Exception e)
            {
                WriteJson(context, 500, new { e.Message, ServerStackTrace = e.StackTrace });
            }
        }

        private object Call(string method, JObject args, string defaultMediaBase)
        {
            switch (method)
            {
                case "mediaservice/find":
                    return Find(args["query"].ToObject<MediaItemQuery>(_json), defaultMediaBase);
                case "mediaservice/save":
                    Save(args["items"].ToObject<List<MediaItem>>(_json), args["options"].ToObject<MediaServiceSaveOptions>());
                    return null;
                case "mediaservice/upload":
                    return Upload((string)args["fileName"], args["content"].ToObject<byte[]>(), (int)args["vaultId"]);
                case "mediaservice/load":
                    return Load(args["ids"].ToObject<List<int>>(), args["format"].ToObject<MediaFormatBase>(_json), defaultMediaBase);
                case "vaultservice/find":
                    return _vaults;
                case "vaultservice/create":
                    return CreateVault((string)args["name"]);
                case "categoryservice/findorcreate":
                    return FindOrCreateCategory((string)args["name"]);
                case "metadatadefinitionservice/findbyname":
                    return _definitions.FirstOrDefault(d => string.Equals(d.Name, (string)args["name"], StringComparison.OrdinalIgnoreCase));
                default:
                    throw new NotSupportedException("Unknown service call " + method);
            }
        }

        private Vault CreateVault(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || _vaults.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("A vault needs a name no other vault has: '" + name + "'");
            }
            var vault = new Vault { Id = _vaults.Count + 1, Name = name };
            _vaults.Add(vault);
            return vault;
        }

        private Category FindOrCreateCategory(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A category needs a name");
            }
            var category = _categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (category == null)
            {
                category = new Category { Id = _categories.Count + 1, Name = name };
                _categories.Add(category);
            }
            return category;
        }

        private Vault GetVault(int id)
        {
            return _vaults.FirstOrDefault(v => v.Id == id) ?? throw new ArgumentException("Vault " + id + " does not exist");
        }

        private MediaItem Upload(string fileName, byte[] content, int vaultId)
        {
            GetVault(vaultId);
            string contentType;
            var item = _items.Add(new StoredItem
            {
                Name = fileName,
                FileName = Path.GetFileName(fileName),
                VaultId = vaultId,
                Content = content,
                ContentType = ContentTypes.TryGetValue(Path.GetExtension(fileName), out contentType) ? contentType : "application/octet-stream"
            });
            return new MediaItem { Id = item.Id, Name = item.Name, VaultId = item.VaultId };
        }

        /// <summary>All items or none: each is checked before any is stored.</summary>
        private void Save(List<MediaItem> items, MediaServiceSaveOptions options)
        {
            var drafts = new List<StoredItem>();
            foreach (var item in items)
            {
                var draft = _items.UpdateVault(item.Id, item.VaultId);
                GetVault(draft.VaultId);
                draft.Name = item.Name ?? draft.Name;
                if (options.HasFlag(MediaServiceSaveOptions.SaveCategories) && item.Categories != null)
                {
                    draft.CategoryIds = item.Categories.Select(c => _categories.FirstOrDefault(k => k.Id == c.Id)?.Id
                        ?? throw new ArgumentException("Category " + c.Id + " does not exist")).Distinct().ToList();
                }
                if (options.HasFlag(MediaServiceSaveOptions.SaveMetadata) && item.Metadata != null)
                {
                    foreach (var metadata in item.Metadata)
                    {
                        if (_definitions.All(d => d.Id != metadata.MetadataDefinitionId))
                        {
                            throw new ArgumentException("Metadata definition " + metadata.MetadataDefinitionId + " does not exist");
                        }
                        draft.Metadata.Remove(metadata.MetadataDefinitionId);
                        if (!metadata.IsNull)
                        {
                            draft.Metadata[metadata.MetadataDefinitionId] = metadata.Value;
                        }
                    }
                }
                if (options.HasFlag(MediaServiceSaveOptions.ValidateMetadataMandatory))
                {
                    ValidateMandatoryMetadataForItem(draft);
                }
                drafts.Add(draft);
            }
            drafts.ForEach(_items.Put);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ValidateMandatoryMetadataForItem(StoredItem item)
        {
            string value;
            var missing = GetVault(item.VaultId).MetadataDefinitions
                .Where(d => d.IsMandatory && !(item.Metadata.TryGetValue(d.MetadataDefinition.Id, out value) && !string.IsNullOrWhiteSpace(value)))
                .Select(d => d.MetadataDefinition.Name).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidOperationException("Media item " + item.Id + " lacks mandatory metadata: " + string.Join(", ", missing));
            }
        }

        private List<MediaItem> Find(MediaItemQuery query, string defaultMediaBase)
        {
            var mediaBase = MediaBase(query.MediaUrlBase ?? defaultMediaBase);
            var found = _items.All.Where(i => query.Filter.Id.Count == 0 || query.Filter.Id.Contains(i.Id));
            if (query.Filter.Take.HasValue)
            {
                found = found.Take(query.Filter.Take.Value);
            }
            var populate = query.Populate;
            return found.Select(i => new MediaItem
            {
                Id = i.Id,
                Name = i.Name,
                VaultId = i.VaultId,
                MediaConversions = populate.MediaFormats.Count == 0 ? null
                    : populate.MediaFormats.Select(f => new MediaConversion { Url = ContentUrl(mediaBase, i, f) }).ToList(),
                Categories = populate.Categories ? i.CategoryIds.Select(id => _categories.First(c => c.Id == id)).ToList() : null,
                Metadata = populate.Metadata.Count == 0 ? null : FindMetadata(i, populate.Metadata)
            }).ToList();
        }

        /// <summary>The values of the vault's definitions and of the item's own, null where there is none, as the queries filter them.</summary>
        private List<Metadata> FindMetadata(StoredItem item, List<MetadataQuery> queries)
        {
            return GetVault(item.VaultId).MetadataDefinitions.Select(d => d.MetadataDefinition.Id).Union(item.Metadata.Keys)
                .Select(id => _definitions.First(d => d.Id == id))
                .Select(d => new { Definition = d, Metadata = new Metadata { MetadataDefinitionId = d.Id, Value = item.Metadata.TryGetValue(d.Id, out var value) ? value : null } })
                .Where(m => queries.Any(q => (q.Filter.IsNull == null || q.Filter.IsNull == m.Metadata.IsNull)
                    && (q.Filter.MetadataDefinitionType == null || q.Filter.MetadataDefinitionType == m.Definition.Type)))
                .Select(m => m.Metadata).ToList();
        }

        /// <summary>The asked items that exist, each as Media, WebMedia and MediaItem read it; Url gives the format (the original without one).</summary>
        private List<object> Load(List<int> ids, MediaFormatBase format, string defaultMediaBase)
        {
            var mediaBase = MediaBase(defaultMediaBase);
            return ids.Select(_items.Get).Where(i => i != null).Select(i => (object)new
            {
                i.Id,
                i.Name,
                i.VaultId,
                i.ContentType,
                Url = ContentUrl(mediaBase, i, format ?? new OriginalFormat())
            }).ToList();
        }

        private string MediaBase(string url)
        {
            url = url.EndsWith("/") ? url : url + "/";
            _mediaBasePaths.Add(new Uri(url).AbsolutePath);
            return url;
        }

        /// <summary>base + id/original/file name, or base + id/jpeg[_WxH]/name.jpg for a rendered image.</summary>
        private static string ContentUrl(string mediaBase, StoredItem item, MediaFormatBase format)
        {
            if (format is OriginalFormat)
            {
                return mediaBase + item.Id + "/original/" + Uri.EscapeDataString(item.FileName);
            }
            var resize = format.Effects.OfType<ResizeEffect>().LastOrDefault();
            var key = "jpeg" + (resize == null ? "" : "_" + resize.Width + "x" + resize.Height);
            return mediaBase + item.Id + "/" + key + "/" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(item.FileName) + ".jpg");
        }

        private void ServeContent(HttpListenerContext context, string[] parts)
        {
            int id;
            var item = parts.Length >= 2 && int.TryParse(parts[0], out id) ? _items.Get(id) : null;
            if (item == null)
            {
                WriteJson(context, 404, new { Message = "No such media", ServerStackTrace = "" });
                return;
            }
            if (parts[1] == "original")
            {
                WriteContent(context, item.ContentType, item.Content);
                return;
            }
            var size = parts[1].Split('_', 'x');
            byte[] rendered;
            try
            {
                rendered = Render(item.Content, size.Length == 3 ? int.Parse(size[1]) : 0, size.Length == 3 ? int.Parse(size[2]) : 0);
            }
            catch (ArgumentException)
            {
                WriteJson(context, 404, new { Message = "Media " + item.Id + " is no image", ServerStackTrace = "" });
                return;
            }
            WriteContent(context, "image/jpeg", rendered);
        }

        /// <summary>The image as JPEG, fitted into width x height when they are given.</summary>
        private static byte[] Render(byte[] content, int width, int height)
        {
            using (var source = Image.FromStream(new MemoryStream(content)))
            {
                double scale = width > 0 && height > 0 ? Math.Min((double)width / source.Width, (double)height / source.Height) : 1;
                using (var target = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))))
                using (var graphics = Graphics.FromImage(target))
                using (var output = new MemoryStream())
                {
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, target.Width, target.Height);
                    target.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return output.ToArray();
                }
            }
        }

        private bool Authorize(HttpListenerContext context, string token)
        {
            if (token != null && _tokens.Contains(token))
            {
                return true;
            }
            context.Response.AddHeader("WWW-Authenticate", "Basic");
            WriteJson(context, 401, new { Message = "Invalid client credentials", ServerStackTrace = "" });
            return false;
        }

        /// <summary>The bytes, or the one range "bytes=from-[to]" asked for; HEAD gets the headers alone.</summary>
        private static void WriteContent(HttpListenerContext context, string contentType, byte[] content)
        {
            var response = context.Response;
            response.AddHeader("Accept-Ranges", "bytes");
            long from = 0, to = content.Length - 1;
            var range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
            {
                var bounds = range.Substring(6).Split('-');
                if (!long.TryParse(bounds[0], out from) || from >= content.Length || (bounds[1] != "" && !long.TryParse(bounds[1], out to)) || to < from)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + content.Length);
                    return;
                }
                to = Math.Min(to, content.Length - 1);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + content.Length);
            }
            response.ContentType = contentType;
            response.ContentLength64 = to - from + 1;
            if (context.Request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(content, (int)from, (int)(to - from + 1));
            }
        }

        private void WriteJson(HttpListenerContext context, int status, object value)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
