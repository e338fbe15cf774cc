/*
 * Checks that each line of tab-separated text becomes a row of typed cells with a 0-based row
 * index.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ScaffoldMsmsImportExport.Tests
{
    public class RowReaderTests
    {
        [Fact]
        public void ReadsTypedCellsOfEachRow()
        {
            var rows = RowReader.ReadTabSeparatedFile(new StringReader("12.5%\t1\ttrue\tabc%\t\ttext\nlast")).ToList();

            // 12.5% becomes 0.125, while abc% stays text.
            Assert.Equal(new object[] { 0.125, 1.0, true, "abc%", string.Empty, "text" }, rows[0].Cells);
            Assert.Equal(new[] { 0, 1 }, rows.Select(row => row.RowIndex));
        }
    }
}
