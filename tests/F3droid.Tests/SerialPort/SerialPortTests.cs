using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using F3droid.Tests.Support;
using Mechanical.FileFormats;
using Mechanical.IO;
using Xunit;
using Zennorio.SerialPort;
using Zennorio.SerialPort.Caliper;
using Zennorio.SerialPort.Readers;
using Zennorio.SerialPort.Zennorio3D;

namespace F3droid.Tests.SerialPort
{
    public class SerialPortTests
    {
        /// <summary>
        /// Channel times are nullable TimeSpans built from microseconds, so expected rows can be
        /// written as plain numbers.
        /// </summary>
        static TimeSpan? Us(int microseconds) => F3DRawData.FromMicroseconds(microseconds);

        /// <summary>
        /// Each call names a fresh folder under the temp path; the folder is only named here, not
        /// created.
        /// </summary>
        static string NewFolder() => Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// OpenStream supplies a TCP connection to the DeviceListener on the given loopback port in
        /// place of a serial link.
        /// </summary>
        class TcpPort : SafeSerialStream
        {
            private readonly int port;
            public TcpPort(int port) { this.port = port; }
            protected override Stream OpenStream() => new TcpClient("127.0.0.1", port).GetStream();
        }

        /// <summary>
        /// Hands out the Latin-1 bytes of a fixed text, after which Read returns 0. Close only
        /// clears IsOpen, so a test can see whether a line reader closed it.
        /// </summary>
        class ByteSource : IBinarySerialPortReader
        {
            private readonly MemoryStream bytes;
            public ByteSource(string text) { bytes = new MemoryStream(Encoding.Latin1.GetBytes(text)); }
            public int Read(byte[] buffer, int offset, int count) => bytes.Read(buffer, offset, count);
            public void Close() => IsOpen = false;
            public bool IsOpen { get; private set; } = true;
        }

        // a link that fails on every read until it is closed
        class FailingPort : IBinarySerialPortReader
        {
            /// <summary>
            /// Counted with Interlocked because reads begin on their own once the reader is built,
            /// off the test thread.
            /// </summary>
            public int Reads;
            public int Read(byte[] buffer, int offset, int count)
            {
                // Once closed, Read reports end of stream instead of failing.
                if (!IsOpen) return 0;
                Interlocked.Increment(ref Reads);
                throw new IOException("link lost");
            }
            public void Close() => IsOpen = false;
            public bool IsOpen { get; private set; } = true;
        }

        [Fact]
        public void DeviceLinesBecomeBlocksAndAreRecorded()
        {
            // This gives 01.txt in a new folder, where the reader records each received line.
            var log = BinarySerialLogFile.GetUnusedFilePath(NewFolder());
            // Set one second back, so log times taken during the test fall inside the range
            // checked at the end.
            var start = DateTime.UtcNow.AddSeconds(-1);
            // Sends a 1500-character noise line and a metadata line, then three sets of four IN
            // lines. Each set has one line per box, 0 to 3, and each line carries two channel
            // times.
            using (var device = new DeviceListener(new string('x', 1500),
                ">>>B,84,4728.1234N01903.5678E 150324 101530",
                "IN 0 512 487", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575",
                "IN 0 512 NO", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575",
                "IN 0 0 487", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575"))
            using (var port = new TcpPort(device.Port))
            {
                port.Open();
                var reader = new F3DReader(port, 8, new ChannelMixer(), log);

                // The metadata line gives the first block, with no time row and 84 as the voltage.
                // Its GPS position is in degrees and minutes, so 4728.1234N is 47 + 28.1234 / 60 =
                // 47.468723. The 150324 101530 stamp reads as day, month, year and then hour,
                // minute, second in UTC.
                Assert.True(reader.Read(out var info));
                Assert.Equal(F3DStatus.GoodRecording, info.Status);
                Assert.Null(info.TimeRow);
                Assert.Equal(84, info.Voltage);
                var metadata = info.Metadata.Value;
                Assert.Equal('B', metadata.Version);
                Assert.Equal(47.468723, metadata.GpsPosition.Value.Latitude, 6);
                Assert.Equal(19.059463, metadata.GpsPosition.Value.Longitude, 6);
                Assert.Equal(new DateTime(2024, 3, 15, 10, 15, 30, DateTimeKind.Utc), metadata.GpsTimestamp);

                // Each "IN k a b" line fills channels 2k and 2k+1. The single zero time, in the
                // third channel, makes this a tap reported with sensor ID 3.
                Assert.True(reader.Read(out var tap));
                Assert.Equal(F3DStatus.OK, tap.Status);
                Assert.Equal(3, tap.TimeRow.TappedSensorID);
                Assert.Equal(new[] { Us(512), Us(487), Us(0), Us(455), Us(498), Us(530), Us(610), Us(575) }, tap.TimeRow);
                Assert.Equal(84, tap.Voltage);

                // "NO" in place of a time leaves that channel null and marks the block
                // MissingSensor.
                Assert.True(reader.Read(out var missing));
                Assert.Equal(F3DStatus.MissingSensor, missing.Status);
                Assert.Null(missing.TimeRow[1]);

                // Two zero times, in the first and third channels, leave the tapped sensor
                // unknown, with ID -1.
                Assert.True(reader.Read(out var twoTaps));
                Assert.Equal(F3DStatus.TappedSensorUnknown, twoTaps.Status);
                Assert.Equal(-1, twoTaps.TimeRow.TappedSensorID);
                reader.Close();
                Assert.False(reader.Read(out _));
            }

            using (var parser = new BinarySerialLogFile.Parser(log))
            {
                var records = parser.ReadToEnd().ToList();
                // There are 14 records: the noise line, the metadata line and all 12 IN lines.
                // Each is recorded with CRLF appended, so the 1500-character line comes back as
                // 1502 characters, and every record's time falls between start and the check.
                Assert.Equal(14, records.Count);
                Assert.Equal(1502, records[0].Value.Length);
                Assert.Equal("IN 0 512 487\r\n", records[2].Value);
                Assert.All(records, r => Assert.InRange(r.Key, start, DateTime.UtcNow));
            }
        }

        [Fact]
        public void ALinkFailingOnEveryReadIsReadOncePerReportedError()
        {
            var port = new FailingPort();
            // No log file is given, and the port's first read throws at once.
            var reader = new F3DReader(port, 8, new ChannelMixer(), null);
            // Waits for the first read, then gives the reader 300 ms to read again. It holds off
            // until the error is handed to a caller, so the count stays at 1 and the next Read
            // throws the IOException.
            SpinWait.SpinUntil(() => port.Reads > 0, 5000);
            Thread.Sleep(300);
            Assert.Equal(1, port.Reads);
            Assert.Throws<IOException>(() => reader.Read(out _));
            reader.Close();
        }

        [Fact]
        public void APoppedBlockKeepsItsOwnVoltageWhenTheKeptLineHasTheNext()
        {
            var builder = new F3DBlockBuilder(F3DRawDataReader.DefaultEncoding);
            // Two IN lines, then a metadata line that stays in the builder after the block is
            // popped.
            foreach (var line in new[] { "IN 0 512 487", "IN 1 0 455", ">>>B,79," })
                builder.AddLine(DateTime.UtcNow, Encoding.Latin1.GetBytes(line));
            // The popped block takes the 84 passed in, while the kept line's battery value, 79,
            // shows up only in the builder's metadata.
            var block = builder.PopBlock(new ChannelMixer(), 8, 84, true);
            Assert.Equal(84, block.Voltage);
            Assert.Equal(79, builder.GetMetadata().Value.Battery);
        }

        [Fact]
        public void MixerMovesChannelsAndDisablesTheEvictedOne()
        {
            var mixer = new ChannelMixer();
            var row = new[] { Us(100), Us(200), Us(300), Us(400), Us(500), Us(600), Us(700), Us(800) };
            // An identity mixer returns the same array, not a copy. With 8 channels, two per box,
            // the highest box ID expected is 3.
            Assert.Same(row, mixer.ApplyMappings(row, 8));
            Assert.Equal(3, mixer.GetMaxBoxIdExpected(8));

            // In 1-based channel numbers, the expected row reads as follows. Channel 1's time
            // moves to place 2, and channel 2's time is dropped with 2 disabled. Channel 3 goes to
            // 12, past the 8 kept, and 12 is disabled. Places 1 and 3 are left null.
            mixer.SetMapping(1, 2);
            mixer.SetMapping(3, 12);
            Assert.True(mixer.IsDisabled(2));
            Assert.True(mixer.IsDisabled(12));
            Assert.Equal(new[] { null, Us(100), null, Us(400), Us(500), Us(600), Us(700), Us(800) }, mixer.ApplyMappings(row, 8));

            // Thirty-two targets where the first two both map to 1 are refused; Reset then brings
            // back the identity mapping.
            var ambiguous = Enumerable.Range(1, 32).ToArray();
            ambiguous[1] = 1;
            Assert.Throws<ArgumentException>(() => mixer.SetAllMappings(ambiguous));
            mixer.Reset();
            Assert.True(mixer.IsIdentity);
        }

        [Fact]
        public void CaliperLinesGiveLengthAndBattery()
        {
            // The text arrives in chunks that split lines, here splitting the battery value across
            // the first two chunks. Lines without DATA are skipped, and spaces around "=" and
            // before the unit are allowed. A value too big for an int is dropped, and the last
            // line is read without a line end.
            var reader = CaliperMeasurementReader.FromText(new EnumerableReader<string>(
                "DATA=+123mm,BAT=37", "00mV\r\nnoise\r\nDATA = -5 mm\r\n", "DATA=99999999999mm\r\nDATA=7mm"));
            var results = new List<CaliperMeasurement>();
            while (reader.Read(out var item))
                results.Add(item.Value);

            Assert.Equal(new[] { 123, -5, 7 }, results.Select(m => m.LengthInMillimeters));
            // BAT=3700mV gives 3700; the later lines carry no battery and report null.
            Assert.Equal(new int?[] { 3700, null, null }, results.Select(m => m.BatteryInMillivolts));
        }

        [Fact]
        public void RecordingFilesAreNumberedAndReadBack()
        {
            var folder = NewFolder();
            // A folder without recordings gives 01.txt.
            Assert.Equal(Path.Combine(folder, "01.txt"), BinarySerialLogFile.GetUnusedFilePath(folder));
            var time = new DateTime(2024, 3, 15, 10, 15, 30, 123, DateTimeKind.Utc);
            var path = Path.Combine(folder, "9.txt");
            var culture = CultureInfo.CurrentCulture;
            // Appending under the Thai culture, whose default calendar is the Thai Buddhist one,
            // still writes an ISO UTC stamp in Gregorian years, as the StartsWith check shows.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                BinarySerialLogFile.Append(path, time, Encoding.Latin1.GetBytes("IN 0 512 487"));
                // An empty line is not recorded, so the parser reads five records, not six.
                BinarySerialLogFile.Append(path, time, new byte[0]);
                // Bytes 0xE9 and 7 read back as □ each.
                BinarySerialLogFile.Append(path, time.AddSeconds(1), new byte[] { (byte)'A', 0xE9, 7 });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // A line with an inner LF stays one record, and a 1500-byte line is kept whole.
            BinarySerialLogFile.Append(path, time.AddSeconds(2), Encoding.Latin1.GetBytes("1\n2"));
            BinarySerialLogFile.Append(path, time.AddSeconds(3), Encoding.Latin1.GetBytes(new string('x', 1500)));
            BinarySerialLogFile.Append(path, time.AddSeconds(4), Encoding.Latin1.GetBytes("end"));
            // notes.txt is not listed as a recording, but 02.txt and 9.txt are. The next unused
            // name is one past the highest number, 10.txt.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            File.WriteAllText(Path.Combine(folder, "02.txt"), "");

            Assert.StartsWith("2024-03-15T10:15:30.123Z,IN 0 512 487\r\n", File.ReadAllText(path));
            Assert.Equal(new[] { "02.txt", "9.txt" }, BinarySerialLogFile.GetRecordingFilePaths(folder).Select(Path.GetFileName));
            Assert.Equal(Path.Combine(folder, "10.txt"), BinarySerialLogFile.GetUnusedFilePath(folder));
            using (var parser = new BinarySerialLogFile.Parser(path))
                Assert.Equal(new[] { KeyValuePair.Create(time, "IN 0 512 487\r\n"), KeyValuePair.Create(time.AddSeconds(1), "A□□\r\n"),
                    KeyValuePair.Create(time.AddSeconds(2), "1\n2\r\n"), KeyValuePair.Create(time.AddSeconds(3), new string('x', 1500) + "\r\n"),
                    KeyValuePair.Create(time.AddSeconds(4), "end\r\n") }, parser.ReadToEnd());
        }

        [Fact]
        public void SerializationReaderPassesLinesOnAndLogsTheirBytes()
        {
            // The path sits in a folder not yet made, and the reader records there.
            var path = Path.Combine(NewFolder(), "01.txt");
            // There is an empty line after the first line, and the last line ends with LF only.
            var source = new ByteSource("IN 0 512 487\r\n\r\n" + new string('x', 1500) + "\r\n>>>B,84,\n");
            // autoClose: false leaves the source open when the lines run out.
            var reader = new BinarySerializationReader(
                new TimeStampReader<KeyValuePair<string, byte[]>>(new LegacyBinaryLineReader(source, F3DRawDataReader.DefaultEncoding, autoClose: false)), path);

            Assert.True(reader.Read(out var first));
            Assert.Equal("IN 0 512 487", first.Value);
            // The empty line is skipped, so the second read gives the noise line.
            Assert.True(reader.Read(out var noise));
            Assert.Equal(1500, noise.Value.Length);
            Assert.True(reader.Read(out var second));
            Assert.Equal(">>>B,84,", second.Value);
            Assert.False(reader.Read(out _));
            Assert.True(source.IsOpen);

            using (var parser = new BinarySerialLogFile.Parser(path))
                Assert.Equal(new[] { "IN 0 512 487\r\n", new string('x', 1500) + "\r\n", ">>>B,84,\r\n" }, parser.ReadToEnd().Select(r => r.Value));
            // A reader built with the default setting closes the source once it finds no more
            // lines.
            Assert.False(new LegacyBinaryLineReader(source, F3DRawDataReader.DefaultEncoding).Read(out _));
            Assert.False(source.IsOpen);

            // a reader that reports closed right after its last line
            var listPath = Path.Combine(NewFolder(), "01.txt");
            // The list reader's only item is still recorded, even though the reader is done right
            // after it.
            var list = new BinarySerializationReader(new TimeStampReader<KeyValuePair<string, byte[]>>(
                new EnumerableReader<KeyValuePair<string, byte[]>>(KeyValuePair.Create("last", Encoding.ASCII.GetBytes("last")))), listPath);
            Assert.True(list.Read(out var last));
            Assert.Equal("last", last.Value);
            using (var parser = new BinarySerialLogFile.Parser(listPath))
                Assert.Equal("last\r\n", parser.ReadToEnd().Single().Value);
        }

        [Fact]
        public void JsonLogReplaysLinesAndErrors()
        {
            // Pairs a time offset with a line's text and its ASCII bytes, the item shape the JSON
            // writer takes.
            KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>> Line(double seconds, string text)
                => KeyValuePair.Create(TimeSpan.FromSeconds(seconds), KeyValuePair.Create(text, Encoding.ASCII.GetBytes(text)));
            // Each item comes from a function, so the second one throws an IOException in the
            // middle of the sequence.
            var source = new EnumerableReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>>(new Func<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>>[] {
                () => Line(0.5, "IN 0 512 487"), () => throw new IOException("link lost"), () => Line(1.25, "<f2>84<\\f2>"), () => Line(2, "last") });
            var json = new MemoryStream();
            var writer = new JsonSerializationReader(source, new JsonWriter(json.ToTextWriter(Encoding.UTF8, "\n")));
            Assert.True(writer.Read(out var first));
            Assert.Equal("IN 0 512 487", first.Value);
            // The failure reaches the caller and is written to the JSON log, and reading goes on
            // afterwards.
            Assert.Throws<IOException>(() => writer.Read(out _));
            Assert.True(writer.Read(out _));
            Assert.True(writer.Read(out var last));
            Assert.Equal("last", last.Value);
            Assert.False(writer.Read(out _));
            writer.Close();

            // Replay gives each line's time offset and text, then continues. For the recorded
            // error it throws an IOException that holds the original message under the
            // serialPortException data key. The backslash in the third line survives the round
            // trip.
            var reader = new JsonDeserializationReader(new JsonReader(new MemoryStream(json.ToArray()).ToTextReader()));
            Assert.True(reader.Read(out var replayed));
            Assert.Equal(KeyValuePair.Create(TimeSpan.FromSeconds(0.5), "IN 0 512 487"), replayed);
            Assert.Contains("link lost", Assert.Throws<IOException>(() => reader.Read(out _)).Data["serialPortException"].ToString());
            Assert.True(reader.Read(out replayed));
            Assert.Equal(KeyValuePair.Create(TimeSpan.FromSeconds(1.25), "<f2>84<\\f2>"), replayed);
            Assert.True(reader.Read(out replayed));
            Assert.Equal("last", replayed.Value);
            Assert.False(reader.Read(out _));
            reader.Close();
        }
    }
}
