/*
 * Lists the kinds of export, and the string converter writes each one to JSON by its member name
 * instead of its number.
 */
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ExportType
    {
        Standard,
        MediaFlow,
        File,
        ExcelOnly,
    }
}
