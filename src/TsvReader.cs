/*
 * Reads tab-delimited text one row at a time through TextFieldParser, decoding bytes with the
 * culture's ANSI code page. Callers first call RequiredColumn on a header row to get Column
 * handles. After each MoveNext they read typed cells of the current row through the Read methods.
 * Any missing or unparsable cell raises InvalidOperationException with a spreadsheet-style cell
 * reference such as "C12".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using MsmsImportExport;
using ScaffoldMsmsImportExport.Properties;

namespace ScaffoldMsmsImportExport
{
    /// <summary>
    /// Pairs a zero-based field index with the header text that is used in error messages.
    /// </summary>
    public class Column
    {
        public int Index { get; }
        public string Name { get; }

        public Column(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }

    public class TsvReader : IEnumerator<string[]>
    {
        readonly TextFieldParser reader;
        readonly CultureInfo culture;

        public TsvReader(Stream stream, CultureInfo culture)
        {
            reader = new TextFieldParser(stream, Encoding.GetEncoding(culture.TextInfo.ANSICodePage))
            {
                Delimiters = new[] { "\t" }
            };
            this.culture = culture;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// LineNumber is taken before ReadFields, so it refers to the line being read, which error
        /// messages later cite. TextFieldParser reports -1 once no data remains.
        /// </summary>
        public bool MoveNext()
        {
            LineNumber = reader.LineNumber;
            if (LineNumber == -1)
            {
                Current = null;
                return false;
            }
            Current = reader.ReadFields();
            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public string[] Current { get; private set; }
        public long LineNumber { get; private set; }

        object System.Collections.IEnumerator.Current => Current;

        string CellNumber(int columnIndex)
        {
            // Fields are zero-based but spreadsheet columns are 1-based, so index 0 becomes column
            // "A".
            return CellNumber(columnIndex + 1, LineNumber);
        }

        /// <summary>
        /// Current must be the header row. The first cell equal to the name, compared with the
        /// invariant culture ignoring case, wins.
        /// </summary>
        public Column RequiredColumn(string columnName)
        {
            int index = Array.FindIndex(Current,
                delegate(string f)
                    { return string.Equals(f, columnName, StringComparison.InvariantCultureIgnoreCase);});
            if (index == -1)
            {
                throw new InvalidOperationException(
                    string.Format(culture, Resources.ColumnHeaderMissingFormat, columnName));
            }
            return new Column(index, columnName);
        }

        public bool ReadRequiredBoolean(Column column)
        {
            return Read<bool>(column, bool.TryParse);
        }
        
        delegate bool TryParse<T>(string text, out T result);

        public double ReadRequiredDouble(Column column)
        {
            return Read<double>(column, TryParseDouble);
        }

        /// <summary>
        /// Only a trailing '%' scales by 1/100, so "95%" gives 0.95. Thousands separators and
        /// exponents follow the reader's culture, for example "1,234.5" in en-US.
        /// </summary>
        bool TryParseDouble(string text, out double result)
        {
            double factor = 1.0;
            if (text.IndexOf('%') == text.Length - 1)
            {
                text = text.Left(text.Length - 1);
                factor = 1e-2;
            }
            if (double.TryParse(text,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent,
                culture,
                out result))
            {
                result *= factor;
                return true;
            }
            return false;
        }

        public string ReadRequiredString(Column column)
        {
            return Read<string>(column, TryParseRequiredString);
        }

        public string ReadString(Column column, string defaultValue = null)
        {
            // Never fails on content: an empty cell returns defaultValue. A row too short for the
            // column still throws in Read.
            return Read<string>(column, TryParseString) ?? defaultValue;
        }

        static bool TryParseString(string text, out string result)
        {
            result = string.IsNullOrEmpty(text) ? null : text;
            return true;
        }
        static bool TryParseRequiredString(string text, out string result)
        {
            if (string.IsNullOrEmpty(text))
            {
                result = null;
                return false;
            }
            result = text;
            return true;
        }

        /// <summary>
        /// A row shorter than column.Index + 1 throws ValueMissing. A parse failure throws
        /// ConversionError with the cell reference, the raw text, the column name and the type name
        /// without "System.", such as "Double".
        /// </summary>
        T Read<T>(Column column, TryParse<T> tryParser)
        {
            if (Current.Length < column.Index + 1)
            {
                throw new InvalidOperationException(
                    string.Format(culture, Resources.ValueMissingFormat, CellNumber(column.Index), column.Name));
            }
            T result;
            if (tryParser(Current[column.Index], out result))
            {
                return result;
            }
            throw new InvalidOperationException(
                string.Format(culture, Resources.ConversionErrorFormat,
                    CellNumber(column.Index), Current[column.Index], column.Name,
                    typeof(T).FullName.Replace("System.", string.Empty)));
        }

        string CellNumber(int columnIndex, long rowIndex)
        {
            return ColumnNumber(columnIndex) + rowIndex.ToString(culture);
        }

        /// <summary>
        /// Converts a 1-based column number to at most two letters. For 28, DivRem(27, 26) gives 1
        /// remainder 1, which makes "AB", and 26 gives "Z". Numbers above 702 ("ZZ") make
        /// ToColumnLetter throw.
        /// </summary>
        static string ColumnNumber(int column)
        {
            if (column < 1) throw new ArgumentException(Resources.ColumnIndexTooLow, "column");
            int remainder;
            int leadingLetter = Math.DivRem(column - 1, 26, out remainder);
            var cell = new StringBuilder(2);
            if (leadingLetter > 0)
                cell.Append(ToColumnLetter(leadingLetter - 1));
            cell.Append(ToColumnLetter(remainder));
            return cell.ToString();
        }

        static string ToColumnLetter(int column)
        {
            if (column > 25) throw new ArgumentException(Resources.ColumnIndexTooHigh, "column");
            return char.ConvertFromUtf32('A' + column);
        }
    }
}
