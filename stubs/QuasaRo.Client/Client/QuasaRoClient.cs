// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): the client, its loads and the error
// a failed service call carries; every call goes as HTTP+JSON to the stand-in server at the API URL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using QuasaRo.Client.Query;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;

[assembly: InternalsVisibleTo("QuasaRoServer")]

namespace QuasaRo.Client
{
    public interface IClientChannelFactory
    {
        T CreateChannel<T>();
    }

    public class QuasaRoClient
    {
        public QuasaRoClient(string apiUrl, string clientIdentity, string clientPassword)
        {
            ClientChannelFactory = new HttpRestClientChannelFactory(apiUrl, clientIdentity, clientPassword);
        }

        public IClientChannelFactory ClientChannelFactory { get; }

        /// <summary>Names the publishing program; kept on the client only.</summary>
        public string PublishIdentifier { get; set; }

        public T CreateChannel<T>()
        {
            return ClientChannelFactory.CreateChannel<T>();
        }

        /// <summary>The items with these ids that exist, as Media, WebMedia or MediaItem.</summary>
        public LoadQuery<T> Load<T>(params int[] ids)
        {
            return Load<T>((IEnumerable<int>)ids);
        }

        public LoadQuery<T> Load<T>(IEnumerable<int> ids)
        {
            return new LoadQuery<T>((HttpRestClientChannelFactory)ClientChannelFactory, ids.ToList());
        }
    }

    /// <summary>The error the server reported, with the server-side stack trace as text.</summary>
    public class QuasaRoServerException : Exception
    {
        public QuasaRoServerException(string message, string serverStackTrace) : base(message)
        {
            ServerStackTrace = serverStackTrace ?? "";
        }

        public string ServerStackTrace { get; }
    }
}

namespace QuasaRo.Client.Query
{
    /// <summary>A load, sent to the server when enumerated.</summary>
    public class LoadQuery<T> : IEnumerable<T>
    {
        private readonly HttpRestClientChannelFactory _factory;
        private readonly List<int> _ids;

        internal LoadQuery(HttpRestClientChannelFactory factory, List<int> ids)
        {
            _factory = factory;
            _ids = ids;
        }

        internal MediaFormatBase Format { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            return _factory.Call<List<T>>("mediaservice/load", new { ids = _ids, format = Format }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class LoadQueryExtensions
    {
        /// <summary>The loaded media's Url gives this format.</summary>
        public static LoadQuery<T> UseFormat<T>(this LoadQuery<T> query, MediaFormatBase format)
        {
            query.Format = format;
            return query;
        }
    }
}

namespace QuasaRo.Client.Configuration
{
    /// <summary>The client's configuration section (the type alone).</summary>
    public class ClientConfigurationSection : System.Configuration.ConfigurationSection
    {
    }
}
