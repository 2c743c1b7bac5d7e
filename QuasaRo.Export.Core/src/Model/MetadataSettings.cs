/*
 * Combines a header color, a cell color and a list of metadata columns, each under its own JSON
 * key, into one settings object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuasaRo.Export.Core.Model {
    public class MetadataSettings {

        [JsonProperty(PropertyName = "headerColor")]
        public System.Drawing.Color HeaderColor {
            get; set;
        }

        [JsonProperty(PropertyName = "cellColor")]
        public System.Drawing.Color CellColor {
            get; set;
        }

        /// <summary>
        /// This list has no initializer, so it stays null unless code sets it or the JSON contains
        /// "columns".
        /// </summary>
        [JsonProperty(PropertyName = "columns")]
        public List<MetadataColumn> Columns {
            get; set;
        }
    }
}
