/*
 * Parses delimited text one row at a time from a StreamReader that it owns and disposes, using the
 * inherited Delimiter and Quote characters. ReadRow first handles an empty line as
 * EmptyLineBehavior says. It then calls ReadField for each field while the next character is the
 * delimiter, and finally consumes one line break. ReadField never consumes the delimiter or line
 * end that stops a field, so ReadRow can peek at it to decide what comes next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PenBatterySettings
{
    /// <summary>
    /// Reads rows of delimited fields. A quoted field may hold the delimiter, doubled quotes and
    /// line breaks.
    /// </summary>
    public class CsvFileReader : CsvFileCommon, IDisposable
    {
        private StreamReader Reader;
        private EmptyLineBehavior EmptyLineBehavior;

        public CsvFileReader(string path, EmptyLineBehavior emptyLineBehavior)
        {
            Reader = new StreamReader(path);
            EmptyLineBehavior = emptyLineBehavior;
        }

        /// <summary>
        /// Replaces the content of columns with the next row. Returns false at the end of the file,
        /// or at an empty line when EmptyLineBehavior is EndOfFile.
        /// </summary>
        public bool ReadRow(List<string> columns)
        {
            columns.Clear();
            // Every listed behavior returns, so at most one empty line is handled per call. An
            // EmptyLineBehavior value not in the switch makes the loop skip further empty lines.
            while (IsLineEnd(Reader.Peek()))
            {
                SkipLineEnd();
                switch (EmptyLineBehavior)
                {
                    case EmptyLineBehavior.NoColumns:
                        return true;
                    case EmptyLineBehavior.EmptyColumn:
                        columns.Add(string.Empty);
                        return true;
                    case EmptyLineBehavior.EndOfFile:
                        return false;
                }
            }

            // Peek gives -1 at end of file, including after the file's final line break.
            if (Reader.Peek() < 0)
            {
                return false;
            }

            columns.Add(ReadField());
            while (Reader.Peek() == Delimiter)
            {
                Reader.Read();
                columns.Add(ReadField());
            }
            SkipLineEnd();
            return true;
        }

        private string ReadField()
        {
            StringBuilder value = new StringBuilder();
            // The opening quote is dropped and a doubled quote yields one, so "a""b" reads as a"b.
            // Line breaks and delimiters inside the quotes are kept, since only a lone quote ends
            // the loop. Any text after the closing quote is appended as it stands.
            if (Reader.Peek() == Quote)
            {
                Reader.Read();
                for (int c = Reader.Read(); c >= 0; c = Reader.Read())
                {
                    if (c == Quote)
                    {
                        if (Reader.Peek() != Quote)
                        {
                            break;
                        }
                        Reader.Read();
                    }
                    value.Append((char)c);
                }
            }

            while (Reader.Peek() >= 0 && Reader.Peek() != Delimiter && !IsLineEnd(Reader.Peek()))
            {
                value.Append((char)Reader.Read());
            }
            return value.ToString();
        }

        private static bool IsLineEnd(int c)
        {
            return c == '\r' || c == '\n';
        }

        /// <summary>
        /// Treats \r\n, \r or \n as a single line end, so a \n\r pair counts as two line ends.
        /// </summary>
        private void SkipLineEnd()
        {
            if (Reader.Peek() == '\r')
            {
                Reader.Read();
            }
            if (Reader.Peek() == '\n')
            {
                Reader.Read();
            }
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
