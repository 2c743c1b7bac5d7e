/*
 * Column description for export whose only data is its name, stored in JSON as "name".
 */
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Model {
    public class ExcelColumn {
        [JsonProperty(PropertyName = "name")]
        public string Name {
            get; set;
        }

    }
}
