/*
 * The name and value of one metadata entry read for a data object.
 */
namespace QuasaRo.Export.Core.v3_4
{
    public class MetaData
    {
        public string Value { get; set; }

        public string Name { get; set; }
    }
}
