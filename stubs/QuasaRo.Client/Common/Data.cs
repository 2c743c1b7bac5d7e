// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): the data types the jobs read and fill,
// the media formats with their effects and the media item query; sent as JSON to the stand-in server.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Common
{
    public enum MediaFormatOutputTypes
    {
        jpeg
    }
}

namespace QuasaRo.Common.Data
{
    public class MediaItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int VaultId { get; set; }
        public List<Category> Categories { get; set; }
        public List<Metadata> Metadata { get; set; }
        public List<MediaConversion> MediaConversions { get; set; }
    }

    public class MediaConversion
    {
        public string Url { get; set; }
    }

    public class Media
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Url { get; set; }
    }

    /// <summary>A media whose Url gives the format chosen with UseFormat.</summary>
    public class WebMedia : Media
    {
    }

    public class Metadata
    {
        public int MetadataDefinitionId { get; set; }
        public string Value { get; set; }

        [JsonIgnore]
        public bool IsNull => Value == null;
    }

    public class MetadataDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public MetadataDefinitionTypes Type { get; set; }
    }

    public class Vault
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<VaultMetadataDefinition> MetadataDefinitions { get; set; } = new List<VaultMetadataDefinition>();
    }

    public class VaultMetadataDefinition
    {
        public MetadataDefinition MetadataDefinition { get; set; }
        public bool IsMandatory { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    [Flags]
    public enum MediaServiceSaveOptions
    {
        SaveMetadata = 1,
        SaveCategories = 2,
        ValidateMetadataMandatory = 4
    }

    public abstract class MediaFormatBase
    {
        protected MediaFormatBase(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public List<EffectBase> Effects { get; set; } = new List<EffectBase>();
    }

    public class OriginalFormat : MediaFormatBase
    {
        public OriginalFormat() : base("Original")
        {
        }
    }

    public class ImageFormat : MediaFormatBase
    {
        public ImageFormat() : base("Image")
        {
        }
    }

    public class ThumbnailFormat : MediaFormatBase
    {
        public ThumbnailFormat() : base("Thumbnail")
        {
        }
    }

    public class WebMediaFormat : MediaFormatBase
    {
        public WebMediaFormat() : base("WebMedia")
        {
        }

        public MediaFormatOutputTypes MediaFormatOutputType { get; set; }
    }
}

namespace QuasaRo.Common.Data.Effects
{
    public abstract class EffectBase
    {
    }

    public class ResizeEffect : EffectBase
    {
        public ResizeEffect(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public enum ExportMetadataTypes
    {
        all
    }

    public class ExportMetadataEffect : EffectBase
    {
        public ExportMetadataEffect(ExportMetadataTypes types)
        {
            Types = types;
        }

        public ExportMetadataTypes Types { get; set; }
    }
}

namespace QuasaRo.Common.Data.Query
{
    public class MediaItemQuery
    {
        public MediaItemFilter Filter { get; set; } = new MediaItemFilter();
        public MediaItemPopulate Populate { get; set; } = new MediaItemPopulate();
        /// <summary>Where the content URLs of the found items start; the server's own when null.</summary>
        public string MediaUrlBase { get; set; }
    }

    public class MediaItemFilter
    {
        public List<int> Id { get; set; } = new List<int>();
        public int? Take { get; set; }
    }

    public class MediaItemPopulate
    {
        public List<MediaFormatBase> MediaFormats { get; set; } = new List<MediaFormatBase>();
        public bool Categories { get; set; }
        public bool Shared { get; set; }
        public List<MetadataQuery> Metadata { get; set; } = new List<MetadataQuery>();
    }

    public class MetadataQuery
    {
        public MetadataFilter Filter { get; set; } = new MetadataFilter();
    }

    public class MetadataFilter
    {
        public bool? IsNull { get; set; }
        public MetadataDefinitionTypes? MetadataDefinitionType { get; set; }
    }
}
