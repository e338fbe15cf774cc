/*
 * Checks the mzIdentML reader on a results file from the data folder: the exported values of one
 * hit per peptide evidence, refusal of input that is not mzIdentML 1.0, and a message that names a
 * missing attribute.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ScaffoldMsmsImportExport.Tests
{
    public class MzIdentMLTests
    {
        /// <summary>
        /// Read once for the class from a path relative to the working directory, so the data
        /// folder must sit where the tests run.
        /// </summary>
        static readonly string results = File.ReadAllText(Path.Combine("data", "ScaffoldResults.mzid"));

        static Exception ReadError(string text)
        {
            // Loading and ReadHits both run inside the lambda, so either may raise the expected
            // exception, which is returned so its message can be checked.
            return Assert.Throws<InvalidOperationException>(() => ScaffoldMzMLReader.Load(new StringReader(text)).ReadHits());
        }

        [Fact]
        public void ReadsOneHitForEachPeptideEvidence()
        {
            var hits = ScaffoldMzMLReader.Load(new StringReader(results)).ReadHits().Select(hit => hit.ToExportFormat()).ToList();

            Assert.Equal(new[] { "P1", "P2" }, hits.Select(hit => hit["Accession"]));
            var first = hits[0];
            Assert.Equal("run1.100.100.2", first["Title"]);
            Assert.Equal(0.95, first["Score"]);
            Assert.Equal("Protein one", first["Description"]);
            Assert.Equal(330.153935, (double)first["ProteinMass"], 6);
            Assert.Equal("PEPCMK", first["Sequence"]);
            // The fixed modification is not registered, so its mass delta names it.
            Assert.Equal("3:57.021464 (C); 4:Oxidation (M)", first["Modifications"]);
            Assert.Equal(598.985448, (double)first["PeptideMass"], 6);
            Assert.Equal('K', first["Previous"]);
            Assert.Equal('A', first["Following"]);
            // X is no residue that can be weighed, and evidence without pre and post has blank neighbours.
            Assert.Equal(-1.0, hits[1]["ProteinMass"]);
            Assert.Equal(' ', hits[1]["Previous"]);
        }

        [Theory]
        [InlineData("not xml")]
        [InlineData("<mzIdentML xmlns=\"http://psidev.info/psi/pi/mzIdentML/1.1\"/>")]
        public void RejectsWhatIsNotMzIdentML10(string text)
        {
            // Plain text and an mzIdentML 1.1 root both get the same message.
            Assert.Contains("Please downgrade to using Scaffold v 3.", ReadError(text).Message);
        }

        [Fact]
        public void MissingAttributeOfAHitIsNamed()
        {
            Assert.Contains("spectrumID", ReadError(results.Replace(" spectrumID=\"run1.100.100.2\"", string.Empty)).Message);
        }
    }
}
