/*
 * Adds a metadata type to the base column, so each entry serializes both its name and its type.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Model {
    public class MetadataColumn: ExcelColumn {

        [JsonProperty(PropertyName = "metadataType")]
        public MetadataDefinitionTypes MetadataType {
            get; set;
        }

    }
}
