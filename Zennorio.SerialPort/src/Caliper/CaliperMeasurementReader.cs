/*
 * Turns serial text into caliper readings, each paired with the time its line arrived. The
 * factories build a reader chain in which bytes are decoded as text, split on CRLF and stamped by
 * a TimeStampReader, and that one TimeStampReader serves both as the line source and as
 * TimestampReader. Read pulls lines until one matches "DATA=<n>mm,BAT=<n>mV" or just "DATA=<n>mm",
 * skips every other line, and returns false once the line source runs out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.SerialPort.Readers;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Caliper
{
    public class CaliperMeasurementReader : ISerialPortReader<KeyValuePair<TimeSpan, CaliperMeasurement>>
    {
        public static readonly Encoding DefaultEncoding = F3DRawDataReader.DefaultEncoding;
        public static readonly SerialPortNewLine DefaultNewLine = SerialPortNewLine.CRLF;

        /// <summary>
        /// Neither pattern is anchored, so text before or after the match is ignored; "DATA = -12
        /// mm, BAT = 2950 mV" gives -12 and 2950.
        /// </summary>
        private const string FullPattern = @"\s*DATA\s*=\s*([+-]?\d+)\s*mm\s*,\s*BAT\s*=\s*(\+?\d+)\s*mV\s*";
        /// <summary>
        /// Also catches lines whose BAT part is malformed: "DATA=5mm,BAT=-3mV" fails the full
        /// pattern, since the battery allows only '+', and reads as 5 mm with no battery.
        /// </summary>
        private const string PartialPattern = @"\s*DATA\s*=\s*([+-]?\d+)\s*mm\s*";

        private static readonly Regex FullRegex = new Regex(FullPattern, RegexOptions.Compiled);
        private static readonly Regex PartialRegex = new Regex(PartialPattern, RegexOptions.Compiled);

        private readonly ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader;

        private CaliperMeasurementReader(
            [NotNull] ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader,
            [NotNull] ITimeStampReader timestampReader)
        {
            Ensure.That("lineReader", lineReader).NotNull();
            Ensure.That("timestampReader", timestampReader).NotNull();

            this.lineReader = lineReader;
            TimestampReader = timestampReader;
        }


        public static CaliperMeasurementReader FromBinary(IBinarySerialPortReader reader)
        {
            var textReader = new TextDecodingReader(reader, DefaultEncoding);
            var lineReader = new LineReader(textReader, DefaultNewLine, true);
            var timestampReader = new TimeStampReader<string>(lineReader);

            // The same instance goes in twice: it yields the timestamped lines and exposes the
            // timestamps through TimestampReader.
            return new CaliperMeasurementReader(timestampReader, timestampReader);
        }

        public static CaliperMeasurementReader FromText(ISerialPortReader<string> textReader)
        {
            var lineReader = new LineReader(textReader, DefaultNewLine, true);
            var timestampReader = new TimeStampReader<string>(lineReader);

            return new CaliperMeasurementReader(timestampReader, timestampReader);
        }

        public static CaliperMeasurementReader FromLines(ISerialPortReader<string> lineReader)
        {
            var timestampReader = new TimeStampReader<string>(lineReader);
            return new CaliperMeasurementReader(timestampReader, timestampReader);
        }
        
        /// <summary>
        /// Uses an existing TimeStampReader as it is instead of wrapping it in another one.
        /// </summary>
        public static CaliperMeasurementReader FromLines(TimeStampReader<string> lineReader)
        {
            return new CaliperMeasurementReader(lineReader, lineReader);
        }
        
        /// <summary>
        /// Here the line source and the timestamp source may be different objects.
        /// </summary>
        public static CaliperMeasurementReader FromLines(ISerialPortReader<KeyValuePair<TimeSpan, string>> lineReader, ITimeStampReader timestampReader)
        {
            return new CaliperMeasurementReader(lineReader, timestampReader);
        }

        public void Close()
        {
           lineReader.Close();
        }

        public bool IsOpen => lineReader.IsOpen;

        public bool Read(out KeyValuePair<TimeSpan, CaliperMeasurement> data)
        {
            while (lineReader.Read(out var pair))
            {
                try
                {
                    var match = FullRegex.Match(pair.Value);
                    if (match.Success)
                    {
                        if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lengthInMM) ||
                            !int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var batteryInMV))
                        {
                            // A digit run too large for int fails TryParse; the whole line is then
                            // skipped, not retried with the partial pattern.
                            continue;
                        }

                        data = new KeyValuePair<TimeSpan, CaliperMeasurement>(pair.Key, new CaliperMeasurement(lengthInMM, batteryInMV));
                        return true;
                    }

                    match = PartialRegex.Match(pair.Value);
                    if (match.Success &&
                        int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var partialLengthInMM))
                    {
                        data = new KeyValuePair<TimeSpan, CaliperMeasurement>(pair.Key, new CaliperMeasurement(partialLengthInMM, null));
                        return true;
                    }
                }
                catch (Exception x)
                {
                    // Hands the offending line text to Store under "line"; throw; keeps the
                    // original stack trace.
                    x.Store("line", pair.Value);
                    throw;
                }
            }

            data = default(KeyValuePair<TimeSpan, CaliperMeasurement>);
            return false;
        }

        public ITimeStampReader TimestampReader { get; }
    }

    /// <summary>
    /// A null battery means the line did not report one; a negative battery is rejected.
    /// </summary>
    public struct CaliperMeasurement
    {
        public CaliperMeasurement(int lengthInMM, int? batteryInMV)
        {
            if (batteryInMV != null && batteryInMV.Value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(batteryInMV), "Battery may not be negative!");
            }

            LengthInMillimeters = lengthInMM;
            BatteryInMillivolts = batteryInMV;
        }

        public int LengthInMillimeters { get; }
        public int? BatteryInMillivolts { get; }

        /// <summary>
        /// Gives "125 mm, 3012 mV", or "125 mm" without a battery, in the invariant culture.
        /// </summary>
        public override string ToString()
        {
            return BatteryInMillivolts != null
                ? string.Format(CultureInfo.InvariantCulture, "{0} mm, {1} mV", LengthInMillimeters, BatteryInMillivolts.Value)
                : string.Format(CultureInfo.InvariantCulture, "{0} mm", LengthInMillimeters);
        }
    }
}
