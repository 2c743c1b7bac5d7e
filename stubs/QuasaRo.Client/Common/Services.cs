// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): the service contracts; each call is
// an HTTP request to the stand-in server (QuasaRo.Client.Rest.RestChannel).
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    public interface IMediaService
    {
        List<MediaItem> Find(MediaItemQuery query);

        void Save(List<MediaItem> items, MediaServiceSaveOptions options);

        /// <summary>Stores the content as a new media item named fileName in the vault.</summary>
        MediaItem Upload(string fileName, byte[] content, int vaultId);
    }

    public interface IVaultService
    {
        List<Vault> Find();

        Vault Create(string name);
    }

    public interface ICategoryService
    {
        Category FindOrCreate(string name);
    }

    public interface IMetadataDefinitionService
    {
        /// <summary>The definition with this name (any case), or null.</summary>
        MetadataDefinition FindByName(string name);
    }
}
