// Stand-in for the host program's ExcelTableReader library, which cannot be had outside the host:
// the row type that RowReader builds.
namespace ExcelTableReader
{
    public class ExcelTableRow
    {
        public ExcelTableRow(object[] cells, int rowIndex)
        {
            Cells = cells;
            RowIndex = rowIndex;
        }

        public object[] Cells { get; }
        public int RowIndex { get; }
    }
}
