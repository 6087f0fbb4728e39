// Stand-in for the Mechanical library: Mechanical.FileFormats CSV (CsvFormat, CsvReader, CsvWriter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.IO;

namespace Mechanical.FileFormats
{
	public class CsvFormat
	{
		// Comma separated, '"' quoted, culture-invariant numbers, CRLF line ends (RFC 4180).
		public static readonly CsvFormat International = new CsvFormat(',', '"', CultureInfo.InvariantCulture, "\r\n");

		public CsvFormat(char valueSeparator, char quote, CultureInfo culture, string newLine)
		{
			Ensure.That(culture).NotNull();
			Ensure.That(newLine).NotNullOrEmpty();
			ValueSeparator = valueSeparator;
			Quote = quote;
			Culture = culture;
			NewLine = newLine;
		}

		public char ValueSeparator { get; }
		public char Quote { get; }
		public CultureInfo Culture { get; }
		public string NewLine { get; }
	}

	// Reads records one by one. Quoted cells may hold separators, doubled quotes and line breaks.
	public class CsvReader : IDisposable
	{
		private static readonly Substring[] NoRecord = new Substring[0];

		private ITextReader reader;
		private int nextLineNumber = 1;

		public CsvReader(ITextReader reader, CsvFormat format)
		{
			Ensure.That(reader).NotNull();
			Ensure.That(format).NotNull();
			this.reader = reader;
			Format = format;
		}

		public CsvFormat Format { get; }

		// The cells of the current record (empty before the first and after the last record).
		public IReadOnlyList<Substring> Record { get; private set; } = NoRecord;

		// The 1-based line the current record starts on.
		public int LineNumber { get; private set; }

		public bool Read()
		{
			if (reader is null)
				throw new ObjectDisposedException(nameof(CsvReader)).StoreFileLine();

			if (reader.Peek() < 0)
			{
				Record = NoRecord;
				return false;
			}

			LineNumber = nextLineNumber;
			var cells = new List<Substring>();
			var cell = new StringBuilder();
			bool quoted = false;
			while (true)
			{
				int c = reader.Read();
				if (c < 0)
				{
					if (quoted)
						throw new FormatException("Unexpected end of file inside a quoted cell!").Store("line", LineNumber);
					break;
				}
				char ch = (char)c;
				if (quoted)
				{
					if (ch == Format.Quote)
					{
						if (reader.Peek() == Format.Quote)
							cell.Append((char)reader.Read());
						else
							quoted = false;
					}
					else
					{
						if (ch == '\n' || (ch == '\r' && reader.Peek() != '\n'))
							nextLineNumber++;
						cell.Append(ch);
					}
				}
				else if (ch == Format.Quote)
				{
					quoted = true;
				}
				else if (ch == Format.ValueSeparator)
				{
					cells.Add(new Substring(cell.ToString()));
					cell.Clear();
				}
				else if (ch == '\r' || ch == '\n')
				{
					if (ch == '\r' && reader.Peek() == '\n')
						reader.Read();
					nextLineNumber++;
					break;
				}
				else
				{
					cell.Append(ch);
				}
			}
			cells.Add(new Substring(cell.ToString()));
			Record = cells.ToArray();
			return true;
		}

		public void Dispose()
		{
			reader?.Dispose();
			reader = null;
		}
	}

	// Writes cells; WriteLine ends the record. Cells holding separators, quotes, line breaks or
	// leading/trailing white space are quoted.
	public class CsvWriter : IDisposable
	{
		private ITextWriter writer;
		private bool firstCell = true;

		public CsvWriter(ITextWriter writer, CsvFormat format)
		{
			Ensure.That(writer).NotNull();
			Ensure.That(format).NotNull();
			this.writer = writer;
			Format = format;
		}

		public CsvFormat Format { get; }

		private ITextWriter Writer => writer ?? throw new ObjectDisposedException(nameof(CsvWriter)).StoreFileLine();

		// An empty cell.
		public void Write() => Write((string)null);

		public void Write(int value) => Write(value.ToString(Format.Culture));

		public void Write(double value) => Write(value.ToString("R", Format.Culture));

		public void Write(string value)
		{
			var w = Writer;
			if (!firstCell)
				w.Write(Format.ValueSeparator);
			firstCell = false;
			if (string.IsNullOrEmpty(value))
				return;

			string quote = Format.Quote.ToString();
			bool needsQuotes = value.IndexOf(Format.ValueSeparator) >= 0
				|| value.IndexOf(Format.Quote) >= 0
				|| value.IndexOfAny(new[] { '\r', '\n' }) >= 0
				|| char.IsWhiteSpace(value[0])
				|| char.IsWhiteSpace(value[value.Length - 1]);
			if (needsQuotes)
				w.Write(quote + value.Replace(quote, quote + quote) + quote);
			else
				w.Write(value);
		}

		public void WriteLine()
		{
			Writer.Write(Format.NewLine);
			firstCell = true;
		}

		public void Dispose()
		{
			if (writer is null)
				return;
			writer.Flush();
			writer.Dispose();
			writer = null;
		}
	}
}
