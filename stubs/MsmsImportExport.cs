// Stand-in for the host program's MsmsImportExport library, which cannot be had outside the host:
// the search hit that an import hands back, and the string and XML helpers the readers call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Nonlinear.Lcms.Search;

namespace MsmsImportExport
{
    public class TitledPeptideSearchHit
    {
        readonly ProteinInformation protein;
        readonly PeptideInformation peptide;
        readonly string title;
        readonly double score;
        readonly char previous;
        readonly char following;

        public TitledPeptideSearchHit(ProteinInformation protein, PeptideInformation peptide, string title, double score,
            char previous, char following)
        {
            this.protein = protein;
            this.peptide = peptide;
            this.title = title;
            this.score = score;
            this.previous = previous;
            this.following = following;
        }

        /// <summary>
        /// The previous and following residues are those of the peptide.
        /// </summary>
        public TitledPeptideSearchHit(ProteinInformation protein, PeptideInformation peptide, string title, double score)
            : this(protein, peptide, title, score, peptide.Left, peptide.Right)
        {
        }

        /// <summary>
        /// Every value of the hit, as the host program takes it in. Modifications are written as
        /// "position:name" pairs separated by "; ", with 0-based positions.
        /// </summary>
        public IDictionary<string, object> ToExportFormat()
        {
            var sequence = peptide.Sequence;
            return new Dictionary<string, object>
            {
                { "Title", title },
                { "Score", score },
                { "Accession", protein.Accession },
                { "Description", protein.Description },
                { "ProteinMass", protein.Mass },
                { "Sequence", sequence.Sequence },
                { "Modifications", string.Join("; ", sequence.Modifications.Select(m => m.Position.ToString(CultureInfo.InvariantCulture) + ":" + m.Name)) },
                { "PeptideMass", sequence.Mass },
                { "Previous", previous },
                { "Following", following }
            };
        }
    }

    public static class StringExtensions
    {
        public static string Left(this string text, int length)
        {
            return text.Substring(0, length);
        }

        /// <summary>
        /// The whole text when the character does not occur.
        /// </summary>
        public static string BeforeFirst(this string text, char separator)
        {
            int index = text.IndexOf(separator);
            return index == -1 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// An empty text when the character does not occur.
        /// </summary>
        public static string AfterFirst(this string text, char separator)
        {
            int index = text.IndexOf(separator);
            return index == -1 ? string.Empty : text.Substring(index + 1);
        }
    }

    /// <summary>
    /// What is required and missing, or not a number, throws XmlException naming it.
    /// </summary>
    public static class XmlExtensions
    {
        public static XElement RequiredElement(this XContainer parent, XName name)
        {
            var element = parent.Element(name);
            if (element == null)
            {
                throw new XmlException(string.Format(CultureInfo.InvariantCulture, "Required element {0} is missing.", name));
            }
            return element;
        }

        public static XAttribute RequiredAttribute(this XElement element, string name)
        {
            var attribute = element.Attribute(name);
            if (attribute == null)
            {
                throw new XmlException(string.Format(CultureInfo.InvariantCulture,
                    "Required attribute {0} is missing from element {1}.", name, element.Name.LocalName));
            }
            return attribute;
        }

        public static double RequiredAttributeAsNumber(this XElement element, string name)
        {
            var text = element.RequiredAttribute(name).Value;
            double number;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new XmlException(string.Format(CultureInfo.InvariantCulture,
                    "Attribute {0} of element {1} is not a number: '{2}'.", name, element.Name.LocalName, text));
            }
            return number;
        }

        public static string OptionalAttributeText(this XElement element, string name)
        {
            var attribute = element.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Follows the first child at each step of the path; null when a step is missing.
        /// </summary>
        public static XElement OptionalDescendantElement(this XContainer parent, params XName[] path)
        {
            XContainer current = parent;
            foreach (var name in path)
            {
                current = current.Element(name);
                if (current == null) return null;
            }
            return current as XElement;
        }
    }
}
