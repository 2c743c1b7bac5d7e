/*
 * Minimal schema that is read first from any preset file to learn its version. If the file has no
 * version field, it is populated as 0.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
    public class PresetDocumentBase : IPresetDocument
    {
        [DefaultValue(0)]
        [JsonProperty(PropertyName = "version", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.Populate)]
        public int Version { get; set; }
    }
}
