namespace Zennorio.SerialPort.Zennorio3D
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;
	using Zennorio.SerialPort.Readers;
	using Mechanical.Conditions;

	/// <summary>
	/// Reads <see cref="F3DRawData"/> values from an <see cref="ISerialPortReader{TData}"/>.
	/// </summary>
	public class F3DRawDataReader : ISerialPortReader<KeyValuePair<TimeSpan, F3DRawData>>
	{
		/// <summary>
		/// The default value to use for the <c>zeroLimit</c> argument.
		/// </summary>
		public const int DefaultZeroLimit = 30;

		/// <summary>
		/// The default encoding.
		/// </summary>
		public static readonly Encoding DefaultEncoding = Encoding.GetEncoding(28591);

		/// <summary>
		/// The default new line.
		/// </summary>
		public static readonly SerialPortNewLine DefaultNewLine = SerialPortNewLine.CRLF;

		/// <summary>
		/// Matches "IN &lt;level&gt; &lt;a&gt; &lt;b&gt;", where each timing value is digits or
		/// "NO". The match is not anchored, so text before or after the pattern is ignored.
		/// </summary>
		private static readonly Regex MeasurementRegex = new Regex(
			string.Format(
				"IN\\s+([0-9]+)\\s+([0-9]+|{0})\\s+([0-9]+|{0})",
				Regex.Escape("NO")),
			RegexOptions.Compiled);

		private readonly ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader;
		private readonly ITimeStampReader timestampReader;
		private readonly int zeroLimit;

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="F3DRawDataReader"/> class.
		/// </summary>
		/// <param name="lineReader">The line reader to used to read the raw data.</param>
		/// <param name="timestampReader">The timestamp reader used by <paramref name="lineReader"/>.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		private F3DRawDataReader(
			ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader,
			ITimeStampReader timestampReader,
			int zeroLimit)
		{
            // A negative limit is rejected because the zeroing step compares against it.
            Ensure.That(nameof(zeroLimit), zeroLimit).NonNegative();
            Ensure.That(nameof(lineReader), lineReader).NotNull();
            Ensure.That(nameof(timestampReader), timestampReader).NotNull();

            this.zeroLimit = zeroLimit;
			this.lineReader = lineReader;
			this.timestampReader = timestampReader;
		}
		#endregion

		#region Factory methods

		/// <summary>
		/// Returns an instance of the <see cref="F3DRawDataReader"/> created from a a binary serial port reader.
		/// </summary>
		/// <param name="reader">The binary serial port reader.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		public static F3DRawDataReader FromBinary(IBinarySerialPortReader reader, int zeroLimit = DefaultZeroLimit)
		{
			// Bytes are decoded with code page 28591 (ISO-8859-1), which maps each byte to one
			// character, so no input byte can fail to decode.
			var textReader = new TextDecodingReader(
				reader,
				DefaultEncoding);

			var lineReader = new LineReader(
				textReader,
				DefaultNewLine,
				removeNewLine: true);

			var timestampedLines = new TimeStampReader<string>(lineReader);

			// The same TimeStampReader stamps the lines and serves as the timestamp reader, so the
			// elapsed times come from the reader that produced them.
			return new F3DRawDataReader(timestampedLines, timestampedLines, zeroLimit);
		}

		/// <summary>
		/// Returns an instance of the <see cref="F3DRawDataReader"/> created from a a text reader.
		/// </summary>
		/// <param name="textReader">The text reader.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		public static F3DRawDataReader FromText(ISerialPortReader<string> textReader, int zeroLimit = DefaultZeroLimit)
		{
			var lineReader = new LineReader(
				textReader,
				DefaultNewLine,
				removeNewLine: true);

			var timestampedLines = new TimeStampReader<string>(lineReader);

			return new F3DRawDataReader(timestampedLines, timestampedLines, zeroLimit);
		}

		/// <summary>
		/// Returns an instance of the <see cref="F3DRawDataReader"/> created from a a lines reader.
		/// </summary>
		/// <param name="lineReader">The lines reader.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		public static F3DRawDataReader FromLines(ISerialPortReader<string> lineReader, int zeroLimit = DefaultZeroLimit)
		{
			var timestampedLines = new TimeStampReader<string>(lineReader);

			return new F3DRawDataReader(timestampedLines, timestampedLines, zeroLimit);
		}

		/// <summary>
		/// Returns an instance of the <see cref="F3DRawDataReader"/> created from a a lines reader.
		/// </summary>
		/// <param name="lineReader">The lines reader.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		public static F3DRawDataReader FromLines(TimeStampReader<string> lineReader, int zeroLimit = DefaultZeroLimit)
		{
			return new F3DRawDataReader(lineReader, lineReader, zeroLimit);
		}

		/// <summary>
		/// Returns an instance of the <see cref="F3DRawDataReader"/> created from a a lines reader.
		/// </summary>
		/// <param name="lineReader">The lines reader.</param>
		/// <param name="timestampReader">The timestamp reader, which must be used by <paramref name="lineReader"/>.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		public static F3DRawDataReader FromLines(
			ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader,
			ITimeStampReader timestampReader,
			int zeroLimit = DefaultZeroLimit)
		{
			return new F3DRawDataReader(lineReader, timestampReader, zeroLimit);
		}
		#endregion

		private static int? ParseMicroseconds(string rawMicroseconds, int zeroLimit)
		{
			// The device marks a missing sensor with the literal "NO"; it maps to null so the
			// measurement keeps the gap instead of a number.
			if (string.Equals(rawMicroseconds, "NO", StringComparison.Ordinal))
				return null;

			// NumberStyles.None admits digits only, which the regex already guarantees; a run of
			// digits too long for an int still throws OverflowException here.
			var value = int.Parse(rawMicroseconds, NumberStyles.None, CultureInfo.InvariantCulture);

			// Values within the limit count as zero, so with the default 30 a reading of 30
			// becomes 0 and 31 stays 31. The value is never negative, so the Math.Abs call changes
			// nothing.
			if (Math.Abs(value) <= zeroLimit)
				return 0;

			return value;
		}

		/// <inheritdoc />
		public void Close() => this.lineReader.Close();

		/// <inheritdoc />
		public bool IsOpen => this.lineReader.IsOpen;

		/// <inheritdoc />
		public bool Read(out KeyValuePair<TimeSpan, F3DRawData> data)
		{
			// Lines that are neither measurements nor metadata are skipped; the loop only ends on
			// a parsed value or when the line reader reports end of stream.
			while (this.lineReader.Read(out var line))
			{
				try
				{
					var rawData = Parse(line.Value, this.zeroLimit);

					if (rawData != null)
					{
						data = new KeyValuePair<TimeSpan, F3DRawData>(line.Key, rawData.GetValueOrDefault());
						return true;
					}
				}
				catch (Exception ex)
				{
					// Attaches the offending line to the exception before rethrowing, so a parse
					// failure can be traced to its input.
					ex.Store("line", line.Value);
					throw;
				}
			}

			// End of stream: data is set to the default pair and false is returned, as the
			// interface requires.
			data = default(KeyValuePair<TimeSpan, F3DRawData>);
			return false;
		}

		/// <summary>
		/// Gets the timestamp reader used by this instance.
		/// </summary>
		/// <value>The timestamp reader.</value>
		public ITimeStampReader TimestampReader => this.timestampReader;

		/// <summary>
		/// Parses a raw hex string and returns its <see cref="F3DRawData"/> representation.
		/// </summary>
		/// <param name="rawLine">The raw string to parse.</param>
		/// <param name="zeroLimit">See <see cref="F3DRawData.MicroSeconds"/>.</param>
		/// <returns>An <see cref="F3DRawData"/> value, or <c>null</c> if the string could not be parsed.</returns>
		public static F3DRawData? Parse(string rawLine, int zeroLimit = DefaultZeroLimit)
		{
			// Trimmed again because Parse is public and may get untrimmed input, not only lines
			// from a trimming LineReader.
			var trimmed = rawLine.Trim();
			var match = MeasurementRegex.Match(trimmed);

			if (match.Success)
			{
				var rawLevel = match.Groups[1].Value;
				var emitterLevel = int.Parse(rawLevel, NumberStyles.None, CultureInfo.InvariantCulture);

				var connectorA = ParseMicroseconds(match.Groups[2].Value, zeroLimit);
				var connectorB = ParseMicroseconds(match.Groups[3].Value, zeroLimit);

				return F3DRawData.FromMeasurement(emitterLevel, connectorA, connectorB);
			}
			else if (
				F3DMetadata.TryParse(trimmed, out var parsedMetadata, out _) ||
				F3DMetadata.TryParseXml(trimmed, out parsedMetadata, out _))
			{
				return F3DRawData.FromMetadata(parsedMetadata);
			}

			// Null means the line is neither a measurement nor metadata; Read treats it as a line
			// to skip.
			return null;
		}
	}
}
