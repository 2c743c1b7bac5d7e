/*
 * Contract for every preset document: each one exposes the schema version number that the loader
 * reads.
 */
namespace QuasaRo.Export.Core.Presets
{
    public interface IPresetDocument
    {
        int Version { get; }
    }
}
