using System;
using System.Collections.Generic;
using System.IO;

namespace PenBatterySettings
{
    /// <summary>
    /// Appends rows of delimited fields to a file, quoting the fields that need it.
    /// </summary>
    public class CsvFileWriter : CsvFileCommon, IDisposable
    {
        private StreamWriter Writer;

        public CsvFileWriter(string path)
        {
            Writer = new StreamWriter(path, true);
        }

        /// <summary>
        /// A field holding the delimiter, a quote or a line break is quoted, its quotes doubled.
        /// </summary>
        public void WriteRow(List<string> columns)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    Writer.Write(Delimiter);
                }

                string value = columns[i] ?? string.Empty;
                if (value.IndexOfAny(SpecialChars) >= 0)
                {
                    string quote = Quote.ToString();
                    value = quote + value.Replace(quote, quote + quote) + quote;
                }
                Writer.Write(value);
            }
            Writer.WriteLine();
        }

        public void Dispose()
        {
            Writer.Dispose();
        }
    }
}
