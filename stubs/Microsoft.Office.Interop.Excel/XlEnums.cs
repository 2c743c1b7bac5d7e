// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): no Excel and no COM here, so
// these types work on .xlsx files through ClosedXML. Only the enum members that the project names.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFindLookIn
    {
        xlValues
    }

    public enum XlLookAt
    {
        xlWhole,
        xlPart
    }

    public enum XlSearchOrder
    {
        xlByRows,
        xlByColumns
    }

    public enum XlSearchDirection
    {
        xlNext,
        xlPrevious
    }

    public enum XlCellType
    {
        xlCellTypeLastCell
    }
}
