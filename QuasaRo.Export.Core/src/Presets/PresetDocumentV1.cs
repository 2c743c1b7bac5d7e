/*
 * Defines the version 1 preset document and plugs it into PresetDocumentFactory's tables. Its
 * static constructor registers a deserializer for files whose version is 1 and a converter used
 * when version 1 is the requested type. ConvertDocument upgrades a version 0 document by starting
 * from SetDefaultValues and copying the old metadata colours and columns across. The parameterless
 * constructor leaves every section non-null but empty, and SetDefaultValues overwrites them with
 * the shipped values.
 */
using System.Collections.Generic;
using System.Drawing;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Logging;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
    /// <summary>
    /// Version 1 preset: colours move out of metadata settings into a separate ColorSettings block.
    /// </summary>
    public class PresetDocumentV1 : PresetDocumentBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PresetDocumentV1));
        /// <summary>
        /// With Required.Default a file without "colorSettings" still loads and keeps the empty
        /// ColorSettings made by the constructor.
        /// </summary>
        [JsonProperty(PropertyName = "colorSettings", Required = Required.Default)]
        public ColorSettings ColorSettings { get; set; }

        [JsonProperty(PropertyName = "metadataSettings")]
        public MetadataSettingsV1 MetadataSettings { get; set; }

        [JsonProperty(PropertyName = "mediaFileSettings")]
        public MediaFileSettings MediaFileSettings { get; set; }

        /// <summary>
        /// Populate fills a missing "exportType" with the enum's default value, which is Standard,
        /// the first member.
        /// </summary>
        [JsonProperty(PropertyName = "exportType", DefaultValueHandling = DefaultValueHandling.Populate)]
        public ExportType ExportType { get; set; }

        /// <summary>
        /// Registers the version 1 deserializer and the converter to this type; guarded because
        /// other code may register first.
        /// </summary>
        static PresetDocumentV1()
        {
            if (!PresetDocumentFactory.PresetDeserializers.ContainsKey(1))
            {
                // The key 1 is matched against the version that LoadPreset reads from the file.
                PresetDocumentFactory.PresetDeserializers.Add(1, JsonConvert.DeserializeObject<PresetDocumentV1>);
            }

            if (!PresetDocumentFactory.PresetConverters.ContainsKey(typeof(PresetDocumentV1)))
            {
                // Keyed by target type, so this runs for LoadPreset<PresetDocumentV1> whatever
                // version the file had.
                PresetDocumentFactory.PresetConverters.Add(typeof(PresetDocumentV1), ConvertDocument);
            }
        }

         /// <summary>
         /// Documents already at version 1 or above come back unchanged; only version 0 is
         /// upgraded.
         /// </summary>
         internal static IPresetDocument ConvertDocument(IPresetDocument source)
        {
            // Returning the same instance keeps the versions equal, so the factory does not write
            // the file back.
            if (source.Version >= 1)
            {
                return source;
            }

            var sourceDocument = source as PresetDocument;
            // Everything not copied below, such as the read-only and editable colours and the
            // extensions, takes the version 1 default.
            var converted = new PresetDocumentV1().SetDefaultValues();

            // Empty version 0 colours keep the version 1 defaults.
            if (!sourceDocument.MetadataSettings.HeaderColor.IsEmpty)
                converted.ColorSettings.MetadataHeaderColor = sourceDocument.MetadataSettings.HeaderColor;

            if (!sourceDocument.MetadataSettings.CellColor.IsEmpty)
                converted.ColorSettings.MetadataCellColor = sourceDocument.MetadataSettings.CellColor;

            // The list is assigned by reference, so the converted document and the source share
            // one Columns instance.
            converted.MetadataSettings.Columns = sourceDocument.MetadataSettings.Columns;

            return converted;
        }



        /// <summary>
        /// Fills in the shipped defaults: a single "*" string column and the same extensions
        /// FileSystemMediaStorage scans for.
        /// </summary>
        public PresetDocumentV1 SetDefaultValues()
        {
            // A converted version 0 document reports version 1, which is what makes LoadPreset
            // save it back.
            Version = 1;

            // Color.FromArgb with three arguments gives fully opaque colours, so none of these
            // defaults is empty.
            ColorSettings = new ColorSettings
            {
                ReadOnlyHeaderColor = Color.FromArgb(255, 227, 102),
                ReadOnlyCellColor = Color.FromArgb(255, 242, 204),
                EditableHeaderColor = Color.FromArgb(244, 176, 132),
                EditableCellColor = Color.FromArgb(252, 228, 214),
                MetadataHeaderColor = Color.FromArgb(169, 208, 142),
                MetadataCellColor = Color.FromArgb(226, 239, 218),
            };

            MetadataSettings = new MetadataSettingsV1()
            {
                Columns = new List<MetadataColumn>
                {
                    new MetadataColumn
                    {
                        MetadataType = MetadataDefinitionTypes.String,
                        Name = "*",
                    }
                }
            };

            MediaFileSettings = new MediaFileSettings
            {
                ValidExtensions = new List<string>
                {
                    ".jpg",
                    ".jpeg",
                    ".png",
                    ".tif",
                    ".gif",
                    ".psd",
                    ".pdf",
                    ".eps",
                }
            };

            return this;
        }

        /// <summary>
        /// Empty, non-null collections so deserialised documents lacking these sections don't leave
        /// them null.
        /// </summary>
        public PresetDocumentV1()
        {
            Version = 1;

            // Each Color property starts as the default struct, which is Color.Empty, until JSON
            // or SetDefaultValues sets it.
            ColorSettings = new ColorSettings();
            MetadataSettings = new MetadataSettingsV1()
            {
                Columns = new List<MetadataColumn>(),
            };
            MediaFileSettings = new MediaFileSettings
            {
                ValidExtensions = new List<string>(),
            };
        }
    }

    public class ColorSettings
    {
        /// <summary>
        /// DisallowNull lets a colour be absent from the JSON but makes an explicit null fail
        /// deserialisation.
        /// </summary>
        [JsonProperty(PropertyName = "readOnlyHeaderColor", Required = Required.DisallowNull)]
        public Color ReadOnlyHeaderColor { get; set; }
        [JsonProperty(PropertyName = "editableHeaderColor", Required = Required.DisallowNull)]
        public Color EditableHeaderColor { get; set; }
        [JsonProperty(PropertyName = "metadataHeaderColor", Required = Required.DisallowNull)]
        public Color MetadataHeaderColor { get; set; }

        [JsonProperty(PropertyName = "readOnlyCellColor", Required = Required.DisallowNull)]
        public Color ReadOnlyCellColor { get; set; }
        [JsonProperty(PropertyName = "editableCellColor", Required = Required.DisallowNull)]
        public Color EditableCellColor { get; set; }
        [JsonProperty(PropertyName = "metadataCellColor", Required = Required.DisallowNull)]
        public Color MetadataCellColor { get; set; }
    }

    public class MetadataSettingsV1
    {
        [JsonProperty(PropertyName = "columns")]
        public List<MetadataColumn> Columns { get; set; }
    }

    public class MediaFileSettings
    {
        [JsonProperty(PropertyName = "validExtensions")]
        public List<string> ValidExtensions { get; set; }
    }
}
