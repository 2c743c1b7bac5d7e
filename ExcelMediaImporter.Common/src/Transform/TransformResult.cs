namespace ExcelMediaImporter.Common.Transform
{
    /// <summary>
    /// Outcome of transforming one item.
    /// </summary>
    public class TransformResult
    {
    }
}
