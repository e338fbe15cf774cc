/*
 * Lets a user pick one or more tab-separated spectrum report files and turns their accepted rows
 * into a flat sequence of exported peptide search hits. The exported method shows a file dialog
 * and passes the chosen paths to Import. Import opens each file and hands it to
 * SpectrumReportReader.Read. Read scans for the header row whose first cell is "Experiment name",
 * resolves every required column by its header text, and then reads data rows until an "END OF
 * FILE" row. Each accepted row yields one hit per protein it names. Proteins are shared through a
 * dictionary keyed by accession, so later rows can fill in a missing description or mass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using MsmsImportExport;
using Nonlinear.Lcms.Search;

namespace ScaffoldMsmsImportExport
{
    public static class MsmsReaderApi
    {
        /// <summary>
        /// The contract name and the metadata (title, MSMS export method, identifier) are what a
        /// MEF host matches on to find and list this import method.
        /// </summary>
        [Export("Nonlinear.Rothbury.Lcms.ProteinIdImportMethod2"),
         ExportMetadata("Title", "Scaffold Spectrum Report"),
         ExportMetadata("MsmsExportMethod", "MgfFileBuiltIn"),
         ExportMetadata("Identifier", "1FDD5045-E1AE-4F6F-9D7A-EADCF9E79638")]
        public static IEnumerable<IDictionary<string, object>> ImportSpectrumReport()
        {
            // The filter offers .xls files, but their content is parsed as tab-delimited text by
            // TsvReader, not as a binary workbook.
            var dlg = new OpenFileDialog
            {
                Filter = "Scaffold Spectrum Report files (*.xls)|*.xls",
                Multiselect = true,
                SupportMultiDottedExtensions = true,
                Title = "Import search results"
            };
            // Cancelling returns null rather than an empty sequence, so callers must check for
            // null before enumerating.
            if (dlg.ShowDialog() != DialogResult.OK) return null;
            return Import(dlg.FileNames);
        }

        /// <summary>
        /// Hits from all files go into one list, but each file gets its own SpectrumReportReader,
        /// so protein merging by accession never crosses files.
        /// </summary>
        static IEnumerable<IDictionary<string, object>> Import(IEnumerable<string> files)
        {
            var hits = new List<TitledPeptideSearchHit>();
            foreach (string file in files)
            {
                // Any exception from one file, such as a missing header or an unparsable cell,
                // ends the whole import, and the hits already gathered are lost.
                hits.AddRange(SpectrumReportReader.ReadExcelFile(new FileInfo(file)));
            }
            // Select is lazy, so ToExportFormat runs only when the caller enumerates the result.
            return hits.Select(h => h.ToExportFormat());
        }
    }

    public class SpectrumReportReader
    {
        /// <summary>
        /// Maps an accession to the one ProteinInformation instance used for it, so every hit
        /// naming that accession shares and updates the same object. It lives only for one Read
        /// call.
        /// </summary>
        readonly Dictionary<string, ProteinInformation> proteins = new Dictionary<string, ProteinInformation>();

        public Column SpectrumName { get; private set; }
        public Column PeptideProbability { get; private set; }
        public Column PeptideSequence { get; private set; }

        public Column PreviousAminoAcid { get; private set; }
        public Column FollowingAminoAcid { get; private set; }

        public Column PeptideMass { get; private set; }
        public Column ProteinMass { get; private set; }
        public Column ProteinDescription { get; private set; }
        public Column Accession { get; private set; }

        public Column Assigned { get; private set; }
        public Column VariableModifications { get; private set; }
        public Column OtherProteins { get; private set; }
        public Column ManualValidation { get; private set; }

        /// <summary>
        /// Read materializes every hit before returning, which lets both using blocks dispose the
        /// stream without cutting off the lazy ReadHits enumeration.
        /// </summary>
        public static IEnumerable<TitledPeptideSearchHit> ReadExcelFile(FileInfo excelFile)
        {
            using (var inFile = excelFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new TsvReader(inFile, System.Globalization.CultureInfo.CurrentCulture))
            {
                return Read(reader);
            }
        }

        /// <summary>
        /// Reads the header text of the score column from an optional scaffoldReaderConfig.xml
        /// beside the executing assembly. It falls back to "Peptide identification probability"
        /// when the directory is empty, the file is absent, or loading throws; a thrown error's
        /// message goes to the console.
        /// </summary>
        static string ScoreColumnTitle()
        {
            XNamespace ns = "http://www.nonlinear.com/SpectrumReport/config/1.0";
            XName scaffoldConfigXName = ns + "scaffoldConfig";
            XName columnsXName = ns + "columns";
            XName scoreXName = ns + "Score";
            string defaultValue = "Peptide identification probability";
            var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(currentDir)) return defaultValue;
            FileInfo readerConfigFile = new FileInfo(Path.Combine(currentDir, "scaffoldReaderConfig.xml"));
            if (!readerConfigFile.Exists) return defaultValue;
            try
            {
                using (FileStream readerConfigFileStream = readerConfigFile.OpenRead())
                using (StreamReader inFile = new StreamReader(readerConfigFileStream))
                {
                    XDocument xmlDoc = XDocument.Load(inFile);
                    XElement config = xmlDoc.RequiredElement(scaffoldConfigXName);
                    // A missing columns or Score element is replaced by an empty or defaulted
                    // element, so Value still yields the default title.
                    XElement columnsElement = config.Element(columnsXName) ?? new XElement(columnsXName);
                    XElement scoreElement = columnsElement.Element(scoreXName) ?? new XElement(scoreXName, defaultValue);
                    defaultValue = scoreElement.Value;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
            return defaultValue;
        }

        /// <summary>
        /// Rows before the "Experiment name" header are skipped. That header row must contain all
        /// thirteen titles, or RequiredColumn throws. If no such row exists, the result is empty.
        /// </summary>
        public static IEnumerable<TitledPeptideSearchHit> Read(TsvReader parser)
        {
            SpectrumReportReader reader = null;
            // Checking reader == null first stops the loop without another MoveNext, leaving the
            // parser on the header row so that ReadHits' first MoveNext lands on the first data
            // row.
            while (reader == null && parser.MoveNext() && parser.Current != null)
            {
                if (parser.Current.Any() && string.Equals(parser.Current[0], "Experiment name", StringComparison.InvariantCultureIgnoreCase))
                {
                    reader = new SpectrumReportReader
                    {
                        SpectrumName = parser.RequiredColumn("Spectrum name"),
                        PeptideProbability = parser.RequiredColumn(ScoreColumnTitle()),
                        PeptideSequence = parser.RequiredColumn("Peptide sequence"),
                        PreviousAminoAcid = parser.RequiredColumn("Previous amino acid"),
                        FollowingAminoAcid = parser.RequiredColumn("Next amino acid"),
                        PeptideMass = parser.RequiredColumn("Actual peptide mass (AMU)"),
                        ProteinMass = parser.RequiredColumn("Protein molecular weight (Da)"),
                        ProteinDescription = parser.RequiredColumn("Protein name"),
                        Accession = parser.RequiredColumn("Protein accession numbers"),
                        Assigned = parser.RequiredColumn("Assigned"),
                        VariableModifications = parser.RequiredColumn("Variable modifications identified by spectrum"),
                        OtherProteins = parser.RequiredColumn("Other Proteins"),
                        ManualValidation = parser.RequiredColumn("Manual validation")
                    };
                }
            }
            // ToList forces every row to be read now, while the caller's stream is still open.
            return reader != null ? reader.ReadHits(parser).ToList() : Enumerable.Empty<TitledPeptideSearchHit>();
        }

        IEnumerable<TitledPeptideSearchHit> ReadHits(TsvReader parser)
        {
            StringComparer compare = StringComparer.OrdinalIgnoreCase;
            // Reading stops at the end of the data, at a row with no cells, or at a row whose
            // first cell is "END OF FILE", case-insensitively.
            while (parser.MoveNext() && parser.Current != null && parser.Current.Any() && !compare.Equals(parser.Current[0], "END OF FILE"))
            {
                // A row is kept only when Assigned parses as true and Manual validation is not
                // "incorrect". A blank validation cell reads as null and passes. An Assigned value
                // that bool.TryParse rejects throws.
                if (parser.ReadRequiredBoolean(Assigned) && !compare.Equals(parser.ReadString(ManualValidation), "incorrect"))
                {
                    string title = ProcessTitle(parser.ReadRequiredString(SpectrumName));
                    double score = parser.ReadRequiredDouble(PeptideProbability);
                    // The sequence is upper-cased, and modification positions are computed against
                    // this upper-cased string.
                    var sequence = parser.ReadRequiredString(PeptideSequence).ToUpper();
                    char previous = AdjoiningAminoAcid(parser.ReadString(PreviousAminoAcid, string.Empty));
                    char following = AdjoiningAminoAcid(parser.ReadString(FollowingAminoAcid, string.Empty));
                    double peptideMass = parser.ReadRequiredDouble(PeptideMass);

                    // Hits from this row share one peptide object and differ only in their
                    // protein.
                    var peptide = new PeptideInformation(sequence, Modifications(parser, sequence), peptideMass);
                    // Proteins reads cells of the current row lazily, so it must be fully
                    // enumerated here, before MoveNext moves the parser on.
                    foreach (var protein in Proteins(parser))
                    {
                        yield return new TitledPeptideSearchHit(protein, peptide, title, score, previous, following);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the prefix NAME.N.N.C, where the two run numbers must be the same digits
        /// (backreference \2). For example, "run.0042.0042.3.dta" gives "run.0042.0042.3", while
        /// "run.5.6.2" does not match.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex titleRegex = new System.Text.RegularExpressions.Regex(@"^(.+?\.(\d+)\.\2.\d+)");

        /// <summary>
        /// Groups[0] is the whole match, so any text after the charge digits is dropped. A name
        /// that does not match aborts the import.
        /// </summary>
        static string ProcessTitle(string title)
        {
            var match = titleRegex.Match(title);
            if (match.Success)
                return match.Groups[0].Value;
            throw new InvalidOperationException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Invalid spectrum name '{0}'. Expected a name of the form NAME.RUNNUM.RUNNUM.CHARGE",title));
        }

        /// <summary>
        /// The accession cell is split on commas, and the first entry becomes the primary protein
        /// with the row's description and mass. For example, "P1,P2" with name "Foo" yields P1
        /// described as "Foo [P1,P2]", then a bare P2. Names in Other Proteins follow, with their
        /// surrounding quotes trimmed. Entries are not space-trimmed.
        /// </summary>
        IEnumerable<ProteinInformation> Proteins(TsvReader parser)
        {
            double proteinMass = parser.ReadRequiredDouble(ProteinMass);
            string description = parser.ReadRequiredString(ProteinDescription);
            string accessions = parser.ReadRequiredString(Accession);
            string[] splitAccessions = accessions.Split(',');
            string accession = splitAccessions[0];
            var otherAccessions = splitAccessions.Skip(1).ToArray();
            description = otherAccessions.Any()
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} [{1}]", description, accessions)
                : description;
            yield return FindAndUpdateProtein(new ProteinInformation(accession, description, proteinMass));
            foreach (string otherAccession in otherAccessions)
            {
                yield return FindAndUpdateProtein(new ProteinInformation(otherAccession));
            }
            string otherProteins = parser.ReadString(OtherProteins);
            if (!string.IsNullOrEmpty(otherProteins))
            {
                foreach (string otherProtein in otherProteins.Trim('\"').Split(','))
                {
                    yield return FindAndUpdateProtein(new ProteinInformation(otherProtein));
                }
            }
        }

        /// <summary>
        /// The first instance stored for an accession always wins. Later discoveries only fill an
        /// empty Description or a Mass of -1, which is treated as unknown here. Because the
        /// instance is shared, hits already yielded see these updates.
        /// </summary>
        ProteinInformation FindAndUpdateProtein(ProteinInformation discoveredProtein)
        {
            ProteinInformation protein;
            if (!proteins.TryGetValue(discoveredProtein.Accession, out protein))
            {
                protein = discoveredProtein;
                proteins.Add(discoveredProtein.Accession, protein);
            }
            if (string.IsNullOrEmpty(protein.Description) && !string.IsNullOrEmpty(discoveredProtein.Description))
            {
                protein.Description = discoveredProtein.Description;
            }
            if (protein.Mass == -1 && discoveredProtein.Mass != -1)
            {
                protein.Mass = discoveredProtein.Mass;
            }
            return protein;
        }

        IEnumerable<PeptideModification> Modifications(TsvReader parser, string sequence)
        {
            string variableModifications = parser.ReadString(VariableModifications);
            if (!string.IsNullOrEmpty(variableModifications))
            {
                // The cell is a quoted, comma-separated list, and each entry is split at its first
                // ':' into position text and modification name.
                string[] modifications = variableModifications.Trim('\"').Split(',');
                foreach (string modification in modifications)
                {
                    string positionText = modification.BeforeFirst(':').TrimStart(' ');
                    string modificationName = modification.AfterFirst(':');
                    int position = ParsePosition(positionText, sequence);
                    yield return new PeptideModification(modificationName.Trim(), position);
                }
            }
        }

        /// <summary>
        /// Turns a position token into a zero-based index. "n-term" gives -1, and "c-term" gives
        /// the sequence length. Otherwise the leading residue letter is dropped and the 1-based
        /// number is decremented, so "M5" gives 4.
        /// </summary>
        static int ParsePosition(string numberText, string sequence)
        {
            int position;
            if (StringComparer.OrdinalIgnoreCase.Equals(numberText, "n-term"))
            {
                position = -1;
            } else if (StringComparer.OrdinalIgnoreCase.Equals(numberText, "c-term"))
            {
                position = sequence.Length;
            }
            else
            {
                try
                {
                    // Only FormatException is wrapped. For example, "M" leaves "" and is wrapped,
                    // but an empty token makes Remove throw ArgumentOutOfRangeException, and a
                    // huge number raises OverflowException, neither of them wrapped.
                    position = int.Parse(numberText.Trim().Remove(0, 1), System.Globalization.CultureInfo.InvariantCulture) - 1;
                }
                catch (FormatException exception)
                {
                    throw new InvalidOperationException(
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not parse modification position '{0}'", numberText), exception);
                }
            }
            return position;
        }

        static char AdjoiningAminoAcid(string entry)
        {
            // Only the first character of the cell is kept, and a missing neighbour becomes a
            // space.
            return string.IsNullOrEmpty(entry) ? ' ' : entry[0];
        }
    }
}
