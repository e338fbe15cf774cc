/*
 * Turns tab-separated text into rows of typed cells, reading lazily one line at a time. Each cell
 * becomes a double, a bool, or stays as its original string.
 */
using MsmsImportExport;
using System;
using ExcelTableReader;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScaffoldMsmsImportExport
{
    public static class RowReader
    {
        public static IEnumerable<ExcelTableRow> ReadTabSeparatedFile(TextReader reader)
        {
            var rowIndex = 0;
            var line = reader.ReadLine();
            while (line != null)
            {
                // Rows are numbered from 0, so the reader must stay open until enumeration ends.
                yield return new ExcelTableRow(line.Split('\t').Select(EntryType).ToArray(), rowIndex++);
                line = reader.ReadLine();
            }
        }

        private static object EntryType(string entry)
        {
            // An empty cell stays an empty string and is never parsed.
            object value = entry;
            if (entry.Length > 0)
            {
                var multiplier = 1.0;
                var numberEntry = entry;
                // Only a single trailing '%' matches, so "50%" becomes 0.5 and "5%%" is not
                // scaled.
                if (entry.IndexOf('%') == entry.Length - 1)
                {
                    numberEntry = numberEntry.Left(numberEntry.Length - 1);
                    multiplier = 0.01;
                }
                double numberValue;
                bool boolValue;
                if (double.TryParse(numberEntry, out numberValue))
                {
                    value = numberValue * multiplier;
                }
                else if (bool.TryParse(entry, out boolValue))
                {
                    // Bool parsing uses the unstripped entry, so "true%" stays a string.
                    value = boolValue;
                }
            }
            return value;
        }
    }
}
