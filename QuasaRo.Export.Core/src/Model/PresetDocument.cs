/*
 * Top-level object of a preset, holding only its metadata settings under the "metadataSettings"
 * JSON key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Export.Core.Model {
    public class PresetDocument {


        [JsonProperty(PropertyName= "metadataSettings")]
        public MetadataSettings MetadataSettings {
            get; set;
        }

    }
}
