/*
 * Checks the spectrum report reader: hits imported from an Excel file, the plug-in's export under
 * the host's MEF contract name, a score header renamed by a config file beside the assembly, and
 * messages that name a missing header or an unreadable cell. Read passes ASCII text through
 * TsvReader with invariant culture to SpectrumReportReader.Read, so the error cases need no file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ScaffoldMsmsImportExport.Tests
{
    public class SpectrumReportTests
    {
        /// <summary>
        /// Header row that the error tests reuse, either removing a column or inserting padding
        /// columns after the first.
        /// </summary>
        const string Header = "Experiment name\tProtein name\tProtein accession numbers\tProtein molecular weight (Da)\tPeptide sequence\t" +
            "Peptide identification probability\tPrevious amino acid\tNext amino acid\tSpectrum name\tActual peptide mass (AMU)\t" +
            "Variable modifications identified by spectrum\tAssigned\tOther Proteins\tManual validation\n";

        static void Read(string text)
        {
            using (var reader = new TsvReader(new MemoryStream(Encoding.ASCII.GetBytes(text)), CultureInfo.InvariantCulture))
            {
                SpectrumReportReader.Read(reader);
            }
        }

        [Fact]
        public void ImportsAssignedHitsOfEachProtein()
        {
            var hits = SpectrumReportReader.ReadExcelFile(new FileInfo(Path.Combine("data", "SpectrumReport.xls")))
                .Select(hit => hit.ToExportFormat()).ToList();

            Assert.Equal(new[] { "P1", "P2", "P3", "P3" }, hits.Select(hit => hit["Accession"]));
            var first = hits[0];
            Assert.Equal("run1.100.100.2", first["Title"]);
            Assert.Equal(0.95, (double)first["Score"], 9);
            Assert.Equal("Protein one [P1,P2]", first["Description"]);
            Assert.Equal(50000.0, first["ProteinMass"]);
            Assert.Equal("LMSTEER", first["Sequence"]);
            // Position -1 is the n-terminus, and 1 is the M of LMSTEER counted from 0.
            Assert.Equal("-1:Acetyl (+42.01); 1:Oxidation (+15.99)", first["Modifications"]);
            Assert.Equal(851.39, first["PeptideMass"]);
            Assert.Equal('K', first["Previous"]);
            Assert.Equal('A', first["Following"]);
            // P2 keeps a null description and mass -1, the values of a protein known only by its
            // accession.
            Assert.Null(hits[1]["Description"]);
            Assert.Equal(-1.0, hits[1]["ProteinMass"]);
            // P3, named first only under Other Proteins, takes the description and mass of its own row.
            Assert.Equal("Protein three", hits[2]["Description"]);
            Assert.Equal(30000.0, hits[2]["ProteinMass"]);
            Assert.Equal("run1.200.200.3", hits[3]["Title"]);
            Assert.Equal(0.8, hits[3]["Score"]);
            Assert.Equal(' ', hits[3]["Following"]);
        }

        [Fact]
        public void IsFoundByTheHostsContract()
        {
            using (var catalog = new AssemblyCatalog(typeof(MsmsReaderApi).Assembly))
            using (var container = new CompositionContainer(catalog))
            {
                var import = container.GetExports<Func<IEnumerable<IDictionary<string, object>>>, IDictionary<string, object>>(
                    "Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2").Single();
                // Single throws unless the assembly exports exactly one part under the contract.
                Assert.Equal("Scaffold Spectrum Report", import.Metadata["Title"]);
            }
        }

        [Fact]
        public void ScoreColumnIsRenamedByTheConfigBesideTheAssembly()
        {
            // The config renames the score column's header to Score, which Header lacks; deleting
            // the file in finally keeps later reads from picking it up.
            var config = Path.Combine(Path.GetDirectoryName(typeof(SpectrumReportReader).Assembly.Location), "scaffoldReaderConfig.xml");
            File.WriteAllText(config, "<scaffoldConfig xmlns=\"http://www.nonlinear.com/SpectrumReport/config/1.0\">" +
                "<columns><Score>Score</Score></columns></scaffoldConfig>");
            try
            {
                var exception = Assert.Throws<InvalidOperationException>(() => Read(Header));
                Assert.Equal("Column with header \"Score\" is missing from the input file.", exception.Message);
            }
            finally
            {
                File.Delete(config);
            }
        }

        [Fact]
        public void MissingColumnHeaderIsNamed()
        {
            var exception = Assert.Throws<InvalidOperationException>(() => Read(Header.Replace("\tAssigned", string.Empty)));
            Assert.Equal("Column with header \"Assigned\" is missing from the input file.", exception.Message);
        }

        [Theory]
        [InlineData(0, "TRUE\t\t\n", "Error reading cell F3 value \"x\" from column \"Peptide identification probability\" as a Double.")]
        [InlineData(22, "TRUE\t\t\n", "Error reading cell AB3 value \"x\"")]
        [InlineData(697, "TRUE\t\t\n", "Column index is too high.")]
        [InlineData(0, "TRUE\n", "Value missing at cell N3 from column Manual validation.")]
        public void UnreadableCellIsNamed(int leadingColumns, string rowEnd, string message)
        {
            // Each padding column shifts the probability column right by one: 0 leaves it at index
            // 5, column F; 22 moves it to index 27, AB; and 697 to index 702, past ZZ at 701.
            var padding = string.Concat(Enumerable.Repeat("-\t", leadingColumns));
            // With the short row end the row stops after Assigned, so Manual validation, at index
            // 13 (column N), has no cell.
            var row = "E\t" + padding + "Protein\tP1\t100\tPEPTIDE\tx\tK\tA\tr.1.1.2\t799.3\t\t" + rowEnd;
            var exception = Record.Exception(() => Read("Report\n" + Header.Replace("Experiment name\t", "Experiment name\t" + padding) + row));
            // StartsWith fixes only the start of each message.
            Assert.StartsWith(message, exception.Message);
        }
    }
}
