/*
 * Loads and saves JSON presets in a relative Presets folder. Loading reads the file twice: first
 * as the base schema to get its version, then with the deserializer registered for that version.
 * The result passes through the converter registered for the requested type and is written back if
 * that raised its version. Preset types fill both tables from their static constructors, which
 * Initialize triggers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
    public class PresetDocumentFactory
    {
        private static bool _isInitialized = false;

        public static Dictionary<int, Func<string, IPresetDocument>> PresetDeserializers = new Dictionary<int, Func<string, IPresetDocument>>();
        public static Dictionary<Type, Func<IPresetDocument, IPresetDocument>> PresetConverters = new Dictionary<Type, Func<IPresetDocument, IPresetDocument>>();

        public static void Initialize()
        {
            if (!_isInitialized)
            {
                // Constructing these instances forces the static constructors that fill both
                // tables; without them, the dictionary lookups in LoadPreset would throw
                // KeyNotFoundException.
                new PresetDocument();
                new PresetDocumentV1();
            }

            _isInitialized = true;
        }

        public static T LoadPreset<T>(string presetName) where T : IPresetDocument
        {
            Initialize();

            var fileContent = File.ReadAllText("Presets\\" + presetName + ".json");

            var baseSchema = JsonConvert.DeserializeObject<PresetDocumentBase>(fileContent);

            // A version with no registered deserializer throws KeyNotFoundException here, and a
            // requested type with no converter throws on the next line.
            var presetDoc = PresetDeserializers[baseSchema.Version].Invoke(fileContent);
            var convertedPresetDoc = (T)PresetConverters[typeof(T)].Invoke(presetDoc);

            // Example: a version-0 file loaded as a type whose converter produces version 1 is
            // saved again, so the file on disk then carries version 1.
            if (presetDoc.Version < convertedPresetDoc.Version)
            {
                SavePreset(presetName, convertedPresetDoc);
            }

            return convertedPresetDoc;
        }

        public static void SavePreset<T>(string presetName, T preset) where T : IPresetDocument
        {
            var fullPresetFileName = "Presets\\" + presetName + ".json";
            var jsonContent = JsonConvert.SerializeObject(preset, Formatting.Indented);
            File.WriteAllText(fullPresetFileName, jsonContent);
        }
    }
}
