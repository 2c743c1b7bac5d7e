// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): the kinds of metadata definition.
namespace QuasaRo.Common.Data
{
    public enum MetadataDefinitionTypes
    {
        String,
        Text
    }
}
