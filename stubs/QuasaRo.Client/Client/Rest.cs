// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): the HTTP+JSON channel to the stand-in
// server. A call is a POST of its arguments as a JSON object to API URL + "service/method"; an error
// answer ({Message, ServerStackTrace}) throws an exception whose InnerException is a QuasaRoServerException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
    public class AuthUtil
    {
        private readonly string _token;

        internal AuthUtil(string clientIdentity, string clientPassword)
        {
            _token = "Basic " + Convert.ToBase64String((clientIdentity + ":" + clientPassword).Select(c => (byte)c).ToArray());
        }

        /// <summary>The value of the Authorization header.</summary>
        public string GetAuthToken()
        {
            return _token;
        }
    }

    public class HttpRestClientChannelFactory : IClientChannelFactory
    {
        private readonly string _apiUrl;

        public HttpRestClientChannelFactory(string apiUrl, string clientIdentity, string clientPassword)
        {
            _apiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";
            AuthUtil = new AuthUtil(clientIdentity, clientPassword);
        }

        public AuthUtil AuthUtil { get; }

        public T CreateChannel<T>()
        {
            object channel = new RestChannel(this);
            if (!(channel is T))
            {
                throw new NotSupportedException("No channel for " + typeof(T).Name);
            }
            return (T)channel;
        }

        internal T Call<T>(string method, object args)
        {
            var request = (HttpWebRequest)WebRequest.Create(_apiUrl + method);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = AuthUtil.GetAuthToken();
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args, RestJson.Settings));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    var text = reader.ReadToEnd();
                    JObject error = null;
                    try
                    {
                        error = JObject.Parse(text);
                    }
                    catch (JsonException)
                    {
                    }
                    var message = (string)error?["Message"] ?? text;
                    throw new Exception("Call of " + method + " failed: " + e.Message,
                        new QuasaRoServerException(message, (string)error?["ServerStackTrace"]));
                }
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), RestJson.Settings);
            }
        }
    }

    internal class RestChannel : IMediaService, IVaultService, ICategoryService, IMetadataDefinitionService
    {
        private readonly HttpRestClientChannelFactory _factory;

        public RestChannel(HttpRestClientChannelFactory factory)
        {
            _factory = factory;
        }

        public List<MediaItem> Find(MediaItemQuery query) => _factory.Call<List<MediaItem>>("mediaservice/find", new { query });

        public void Save(List<MediaItem> items, MediaServiceSaveOptions options) => _factory.Call<object>("mediaservice/save", new { items, options });

        public MediaItem Upload(string fileName, byte[] content, int vaultId) => _factory.Call<MediaItem>("mediaservice/upload", new { fileName, content, vaultId });

        public List<Vault> Find() => _factory.Call<List<Vault>>("vaultservice/find", new { });

        public Vault Create(string name) => _factory.Call<Vault>("vaultservice/create", new { name });

        public Category FindOrCreate(string name) => _factory.Call<Category>("categoryservice/findorcreate", new { name });

        public MetadataDefinition FindByName(string name) => _factory.Call<MetadataDefinition>("metadatadefinitionservice/findbyname", new { name });
    }

    /// <summary>JSON as client and server write it: formats and effects carry their type, limited to this assembly.</summary>
    internal static class RestJson
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new OwnTypesBinder()
        };

        private class OwnTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != typeof(RestJson).Assembly.GetName().Name)
                {
                    throw new JsonSerializationException("Type not allowed: " + typeName);
                }
                return base.BindToType(assemblyName, typeName);
            }
        }
    }
}
