/*
 * Defines the version-0 preset schema, which holds Excel metadata settings: header and cell colors
 * plus named columns, each tied to a metadata definition type. Json.NET requires every one of
 * these fields when it deserializes. A static constructor adds a version-0 deserializer and an
 * identity converter, keyed by PresetDocument, to the factory's shared tables.
 */
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
    public class PresetDocument : PresetDocumentBase
    {
        [JsonProperty(PropertyName = "metadataSettings", Required = Required.Always)]
        public MetadataSettings MetadataSettings { get; set; }

        /// <summary>
        /// Runs before the first instance is created, which is why the factory constructs one. The
        /// ContainsKey guards skip keys that are already registered, because Dictionary.Add throws
        /// on a duplicate key.
        /// </summary>
        static PresetDocument()
        {
            if (!PresetDocumentFactory.PresetDeserializers.ContainsKey(0))
            {
                PresetDocumentFactory.PresetDeserializers.Add(0, JsonConvert.DeserializeObject<PresetDocument>);
            }

            if (!PresetDocumentFactory.PresetConverters.ContainsKey(typeof(PresetDocument)))
            {
                // This identity converter returns the loaded object unchanged, so the version
                // stays the same and the factory does not resave the file.
                PresetDocumentFactory.PresetConverters.Add(typeof(PresetDocument), (source) => source);
            }
        }
    }

    public class MetadataSettings
    {
        [JsonProperty(PropertyName = "headerColor", Required = Required.Always)]
        public Color HeaderColor { get; set; }
        [JsonProperty(PropertyName = "cellColor", Required = Required.Always)]
        public Color CellColor { get; set; }
        [JsonProperty(PropertyName = "columns", Required = Required.Always)]
        public List<MetadataColumn> Columns { get; set; }
    }

    public class ExcelColumn
    {
        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name { get; set; }
    }

    public class MetadataColumn : ExcelColumn
    {
        [JsonProperty(PropertyName = "metadataType", Required = Required.Always)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Common.Data.MetadataDefinitionTypes MetadataType { get; set; }
    }
}
