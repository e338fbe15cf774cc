/*
 * Parses an mzIdentML document into peptide search hits, one for each PeptideEvidence of each
 * SpectrumIdentificationItem. Load parses the XML, and the constructor indexes the sequence
 * collection up front. Peptide elements become PeptideSequence values, and their modifications are
 * labelled through a ModificationDescription built from the declared variable search
 * modifications. DBSequence elements become ProteinInformation values. ReadHits then walks the
 * spectrum identification results and resolves each item's peptide and each evidence's protein by
 * id through those two dictionaries. Each hit's score comes from the cvParam whose name was given
 * at load time.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using MsmsImportExport;
using Nonlinear.Lcms.Search;
using ScaffoldMsmsImportExport.Properties;

namespace ScaffoldMsmsImportExport
{
  public class MzMLReader
  {
    private static readonly XNamespace ns = "http://psidev.info/psi/pi/mzIdentML/1.0";
    private static readonly XName rootNode = ns + "mzIdentML";
    private static readonly XName dataCollectionNode = ns + "DataCollection";
    private static readonly XName analysisDataNode = ns + "AnalysisData";
    private static readonly XName spectrumIdentificationListNode = ns + "SpectrumIdentificationList";
    private static readonly XName spectrumIdentificationResultNode = ns + "SpectrumIdentificationResult";
    private static readonly XName spectrumIdentificationItemNode = ns + "SpectrumIdentificationItem";
    private static readonly XName cvParamNode = ns + "cvParam";
    private static readonly XName sequenceCollectionNode = ns + "SequenceCollection";
    private static readonly XName peptideNode = ns + "Peptide";
    private static readonly XName peptideSequenceNode = ns + "peptideSequence";
    private static readonly XName modificationNode = ns + "Modification";
    private static readonly XName peptideEvidenceNode = ns + "PeptideEvidence";
    private static readonly XName dbSequenceNode = ns + "DBSequence";
    private static readonly XName seqNode = ns + "seq";
    private static readonly XName analysisProtocolCollectionNode = ns + "AnalysisProtocolCollection";
    private static readonly XName spectrumIdentificationProtocolNode = ns + "SpectrumIdentificationProtocol";
    private static readonly XName modificationParamsNode = ns + "ModificationParams";
    private static readonly XName searchModificationNode = ns + "SearchModification";
    private static readonly XName modParamNode = ns + "ModParam";

    private readonly XElement root;
    private readonly IDictionary<string, PeptideSequence> peptides;
    private readonly IDictionary<string, ProteinInformation> proteins;
    private readonly string identificationScoreTitle;

    /// <summary>
    /// The identification score title names the cvParam read as each hit's score; an item without
    /// that cvParam scores NaN.
    /// </summary>
    public static MzMLReader Load(TextReader reader, string identificationScoreTitle)
    {
      try
      {
        // DTDs are skipped and, with no resolver, no external resources are fetched while parsing.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using(var xmlReader = XmlReader.Create(reader, settings))
        {
          return new MzMLReader(XDocument.Load(xmlReader), identificationScoreTitle);
        }
      }
      catch(XmlException exception)
      {
        // Parse failures, and any XmlException raised while the constructor indexes the document,
        // surface as InvalidOperationException with the NoValidXml message and the original
        // exception as inner exception.
        throw new System.InvalidOperationException(Resources.NoValidXml, exception);
      }
    }

    private MzMLReader(XContainer document, string identificationScoreTitle)
    {
      this.identificationScoreTitle = identificationScoreTitle;
      // root is assigned before PeptideCollection runs, because that method reads the modification
      // declarations from root rather than from the sequence collection.
      root = document.RequiredElement(rootNode);
      var sequenceCollection = root.RequiredElement(sequenceCollectionNode);
      peptides = PeptideCollection(sequenceCollection);
      proteins = ProteinCollection(sequenceCollection);
    }

    public IEnumerable<TitledPeptideSearchHit> ReadHits()
    {
      // Hits are gathered into a list so the lazy iterators run inside this try; yielding them
      // lazily would let their XmlExceptions escape the catch.
      var hits = new List<TitledPeptideSearchHit>();
      try
      {
        var spectrumIdentificationList = root
          .RequiredElement(dataCollectionNode)
          .RequiredElement(analysisDataNode)
          .RequiredElement(spectrumIdentificationListNode);
        foreach(var spectrumIdentificationResult in spectrumIdentificationList.Elements(spectrumIdentificationResultNode))
        {
          hits.AddRange(ReadSpectrumIdentificationResult(spectrumIdentificationResult));
        }
      }
      catch(XmlException exception)
      {
        // Unlike Load, this keeps the original exception message.
        throw new System.InvalidOperationException(exception.Message, exception);
      }
      return hits;
    }

    public IEnumerable<TitledPeptideSearchHit> ReadSpectrumIdentificationResult(XElement spectrumIdentificationResult)
    {
      var title = spectrumIdentificationResult.RequiredAttribute("spectrumID").Value;
      foreach(var spectrumIdentificationItem in spectrumIdentificationResult.Elements(spectrumIdentificationItemNode))
      {
        foreach(var hit in ReadPeptideHits(spectrumIdentificationItem, title))
        {
          yield return hit;
        }
      }
    }

    private IEnumerable<TitledPeptideSearchHit> ReadPeptideHits(XElement spectrumIdentificationItem, string title)
    {
      var score = IdentificationScore(spectrumIdentificationItem);
      // Dictionary indexer: a Peptide_ref with no matching Peptide id throws KeyNotFoundException.
      var sequence = peptides[spectrumIdentificationItem.RequiredAttribute("Peptide_ref").Value];
      var mz = spectrumIdentificationItem.RequiredAttributeAsNumber("calculatedMassToCharge");
      // The cast truncates any fractional charge.
      var charge = (int)spectrumIdentificationItem.RequiredAttributeAsNumber("chargeState");
      var massCharge = new MassCharge(mz, charge);
      // The returned sequence carries the molecular mass derived from this item's calculated m/z
      // and charge, and it is used for every evidence of this item.
      sequence = sequence.ReplaceMass(massCharge.MolecularMass);
      // An item without PeptideEvidence children yields no hits.
      foreach(var peptideEvidence in spectrumIdentificationItem.Elements(peptideEvidenceNode))
      {
        yield return ReadPeptideEvidence(peptideEvidence, title, score, sequence);
      }
    }

    private TitledPeptideSearchHit ReadPeptideEvidence(
      XElement peptideEvidence,
      string title,
      double score,
      PeptideSequence sequence)
    {
      var leftAminoAcid = BorderAminoAcid(peptideEvidence.OptionalAttributeText("pre"));
      var rightAminoAcid = BorderAminoAcid(peptideEvidence.OptionalAttributeText("post"));
      var peptideInformation = new PeptideInformation(leftAminoAcid, rightAminoAcid, sequence);
      var dbSequenceReference = peptideEvidence.RequiredAttribute("DBSequence_Ref").Value;
      // Throws KeyNotFoundException when DBSequence_Ref names no DBSequence id.
      var protein = proteins[dbSequenceReference];
      return new TitledPeptideSearchHit(protein, peptideInformation, title, score);
    }

    private static char BorderAminoAcid(string aminoAcidElementText)
    {
      // Only the first character is kept; a missing or empty pre/post value becomes a space.
      return string.IsNullOrEmpty(aminoAcidElementText) ? ' ' : aminoAcidElementText[0];
    }

    private double IdentificationScore(XContainer spectrumIdentificationItem)
    {
      return FindParamValueAsNumber(spectrumIdentificationItem, identificationScoreTitle, double.NaN);
    }

    private IDictionary<string, PeptideSequence> PeptideCollection(XContainer sequenceCollection)
    {
      // Built once and shared by every peptide, so all Modification elements are labelled from the
      // same search declarations.
      var modifications = ModificationCollection(root);
      var peptides = new Dictionary<string, PeptideSequence>();
      foreach(var peptide in sequenceCollection.Elements(peptideNode))
      {
        var id = peptide.RequiredAttribute("id").Value;
        var peptideModifications = ReadPeptideModifications(peptide, modifications);
        var peptideSequence = peptide.RequiredElement(peptideSequenceNode).Value;
        // Add throws ArgumentException on a duplicate Peptide id.
        peptides.Add(id, new PeptideSequence(peptideSequence, peptideModifications));
      }
      return peptides;
    }

    private static IEnumerable<PeptideModification> ReadPeptideModifications(
      XContainer peptide,
      ModificationDescription knownModifications)
    {
      foreach(var modification in peptide.Elements(modificationNode))
      {
        // The document location is shifted down by one, so location 3 becomes index 2.
        var location = (int)modification.RequiredAttributeAsNumber("location") - 1;
        var massDifference = modification.RequiredAttribute("monoisotopicMassDelta").Value;
        var residues = modification.RequiredAttribute("residues").Value;
        // Declared variable modifications get their registered label; any other modification is
        // labelled by its mass delta and residues.
        var description = knownModifications.DescribeModification(massDifference, residues);
        yield return new PeptideModification(description, location);
      }
    }

    private static IDictionary<string, ProteinInformation> ProteinCollection(XContainer sequenceCollection)
    {
      var proteins = new Dictionary<string, ProteinInformation>();
      foreach(var dbSequence in sequenceCollection.Elements(dbSequenceNode))
      {
        var accession = dbSequence.RequiredAttribute("accession").Value;
        var id = dbSequence.RequiredAttribute("id").Value;
        // -1.0 marks an unknown mass. It is kept when there is no seq element or when the mass
        // calculation throws ArgumentException.
        var mass = -1.0;
        try
        {
          var sequence = dbSequence.Element(seqNode);
          if(sequence != null)
          {
            mass = AminoAcidMass.MonoisotopicProteinMass(sequence.Value);
          }
        }
        catch(System.ArgumentException)
        {
          // Do nothing - ignore unusual characters.
        }
        // Empty when no cvParam named "protein description" is present.
        var description = FindParamValueText(dbSequence, "protein description");
        // Add throws ArgumentException on a duplicate DBSequence id.
        proteins.Add(id, new ProteinInformation(accession, description, mass));
      }
      return proteins;
    }

    private static string FindParamValueText(XContainer parent, string paramName)
    {
      var param = FindParam(parent, paramName);
      // Only an absent cvParam yields the empty default; a matching one has its value attribute
      // read.
      return param == null ? string.Empty : param.RequiredAttribute("value").Value;
    }

    private static double FindParamValueAsNumber(XContainer parent, string paramName, double defaultValue)
    {
      var param = FindParam(parent, paramName);
      return param == null ? defaultValue : param.RequiredAttributeAsNumber("value");
    }

    private static XElement FindParam(XContainer parent, string paramName)
    {
      // Searches direct children only and returns the first cvParam whose name matches exactly, or
      // null.
      foreach(var cvParam in parent.Elements(cvParamNode))
      {
        if(cvParam.OptionalAttributeText("name") == paramName)
        {
          return cvParam;
        }
      }
      return null;
    }

    private static ModificationDescription ModificationCollection(XContainer root)
    {
      var modifications = new ModificationDescription();
      var modificationNodes = new[]
                              {
                                analysisProtocolCollectionNode, spectrumIdentificationProtocolNode, modificationParamsNode
                              };
      // Null when the document declares no ModificationParams along this chain. The description
      // set then stays empty, so every modification gets the mass-delta fallback label.
      var modificationParams = root.OptionalDescendantElement(modificationNodes);
      if(modificationParams != null)
      {
        foreach(var searchModification in modificationParams.Elements(searchModificationNode))
        {
          var modParam = searchModification.RequiredElement(modParamNode);
          // Only variable modifications are registered: anything but fixedMod="true", including a
          // missing attribute, counts as variable.
          if(searchModification.OptionalAttributeText("fixedMod") != "true")
          {
            var massDifference = modParam.RequiredAttribute("massDelta").Value;
            var residues = modParam.RequiredAttribute("residues").Value;
            // The cvParam named "unknown modification" supplies the label. When it is absent the
            // name is empty, and the mass delta is used instead.
            var name = FindParamValueText(modParam, "unknown modification");
            modifications.AddModification(massDifference, residues, name);
          }
        }
      }
      return modifications;
    }
  }
}
