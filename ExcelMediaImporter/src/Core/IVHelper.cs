using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core.Models;

namespace QuasaRo.Import.Core
{
    /// <summary>
    /// Vaults, categories and metadata looked up on the server by name.
    /// </summary>
    public class IVHelper
    {
        public QuasaRoClient Client { get; }
        public IMediaService MediaService { get; }
        public CategoryHelper CategoryHelper { get; }

        /// <summary>
        /// Without a client, the logged-in one is used.
        /// </summary>
        public IVHelper(QuasaRoClient client)
        {
            Client = client ?? LoginModel.Instance.GetOrCreateClient();
            MediaService = Client.CreateChannel<IMediaService>();
            CategoryHelper = new CategoryHelper(Client.CreateChannel<ICategoryService>());
        }

        /// <summary>
        /// The id of the vault with this name, made when there is none.
        /// </summary>
        public int EnsureVault(string name)
        {
            var vaultService = Client.CreateChannel<IVaultService>();
            var vault = vaultService.Find().FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            return (vault ?? vaultService.Create(name)).Id;
        }

        public Vault GetVault(int id)
        {
            return Client.CreateChannel<IVaultService>().Find().FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// One metadata value a definition name; an empty value is a null value.
        /// </summary>
        public List<Metadata> CreateMetadataList(Dictionary<string, object> values)
        {
            var definitions = Client.CreateChannel<IMetadataDefinitionService>();
            return values.Select(pair =>
            {
                var definition = definitions.FindByName(pair.Key);
                if (definition == null)
                {
                    throw new ApplicationException("Unknown metadata definition " + pair.Key);
                }
                var value = pair.Value?.ToString();
                return new Metadata { MetadataDefinitionId = definition.Id, Value = string.IsNullOrEmpty(value) ? null : value };
            }).ToList();
        }
    }

    public class CategoryHelper
    {
        private readonly ICategoryService _categoryService;

        public CategoryHelper(ICategoryService categoryService)
        {
            _categoryService = categoryService;
        }

        /// <summary>
        /// Comma-separated category names, each found or made; null when there are none.
        /// </summary>
        public IEnumerable<Category> ParseCategories(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return text.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0)
                .Select(c => _categoryService.FindOrCreate(c)).ToList();
        }
    }
}
