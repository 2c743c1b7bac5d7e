/*
 * An item with an Id that exposes its transformation result.
 */
namespace ExcelMediaImporter.Common.Transform
{
    public interface ITransformItem
    {
        string Id { get; }

        TransformResult Transform { get; }
    }
}
