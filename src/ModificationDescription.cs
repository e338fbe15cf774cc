/*
 * Maps a search modification, keyed by its mass-delta and residue strings, to a readable label
 * such as "Oxidation (M)". AddModification registers labels, and DescribeModification looks them
 * up. For a pair that was never registered, DescribeModification falls back to "massDelta
 * (residues)".
 */
using System.Collections.Generic;
using System.Globalization;

namespace ScaffoldMsmsImportExport
{
  public class ModificationDescription
  {
    public void AddModification(string massDelta, string residues, string name)
    {
      var modification = CreateModification(massDelta, residues, name);
      // Dictionary.Add throws ArgumentException when the same mass delta and residues are
      // registered twice.
      modifications.Add(modification, modification);
    }

    private static Modification CreateModification(string massDelta, string residues, string name)
    {
      var condensedName = string.IsNullOrEmpty(name) ? massDelta : name;
      var description = string.Format(CultureInfo.CurrentCulture, "{0} ({1})", condensedName, residues);
      return new Modification { MassDelta = massDelta, Residues = residues, Description = description };
    }

    public string DescribeModification(string massDifference, string residues)
    {
      // The probe has an empty name, so its own description is the fallback label; for example
      // ("15.995", "M") gives "15.995 (M)" unless that pair was registered.
      var modification = CreateModification(massDifference, residues, string.Empty);
      Modification foundModification;
      modifications.TryGetValue(modification, out foundModification);
      return (foundModification ?? modification).Description;
    }

    private readonly Dictionary<Modification, Modification> modifications =
      new Dictionary<Modification, Modification>(new SameMassDeltaAndResidues());

    #region Nested type: Modification

    private class Modification
    {
      public string MassDelta { get; set; }

      public string Residues { get; set; }

      public string Description { get; set; }
    }

    #endregion

    #region Nested type: SameMassDeltaAndResidues

    private class SameMassDeltaAndResidues : IEqualityComparer<Modification>
    {
      public bool Equals(Modification x, Modification y)
      {
        // Plain ordinal string comparison, so "15.99" and "15.990" are different keys.
        return x.MassDelta == y.MassDelta && x.Residues == y.Residues;
      }


      public int GetHashCode(Modification obj)
      {
        return obj.MassDelta.GetHashCode() ^ obj.Residues.GetHashCode();
      }
    }

    #endregion
  }
}
