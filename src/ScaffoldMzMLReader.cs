/*
 * Loads an mzIdentML reader that scores hits by the Scaffold peptide probability cvParam.
 */
using System.IO;

namespace ScaffoldMsmsImportExport
{
  public static class ScaffoldMzMLReader
  {
    public static MzMLReader Load(TextReader reader)
    {
      return MzMLReader.Load(reader, "Scaffold: Peptide Probability");
    }
  }
}
