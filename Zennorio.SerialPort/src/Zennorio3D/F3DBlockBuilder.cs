using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Zennorio.SerialPort.Zennorio3D
{
	public class F3DBlockBuilder
	{
		public class SerialPortLine
		{
			private readonly String rawLine; // no encoding.ToString() allocation needed

			internal SerialPortLine(DateTime timestamp, Byte[] bytes, String line)
			{
				// An Unspecified timestamp cannot be placed in UTC unambiguously, so only Utc and
				// Local kinds are accepted.
				if (timestamp.Kind == DateTimeKind.Unspecified)
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

				Timestamp = timestamp;
				RawBytes = bytes;
				rawLine = line;
			}

			public DateTime Timestamp { get; }
			public Byte[] RawBytes { get; }

			public override String ToString() => rawLine;

			public F3DRawData? Parse()
			{
				// Each call parses the line again with the default zero limit, so the queries
				// below repeat the parsing work for every line on every call.
				return F3DRawDataReader.Parse(ToString(), F3DRawDataReader.DefaultZeroLimit);
			}
		}

		readonly System.Collections.Generic.List<SerialPortLine> _lines;
		public ReadOnlyCollection<SerialPortLine> Lines { get; }
		readonly Encoding encoding;

		public F3DBlockBuilder(Encoding encoding)
		{
			_lines = new System.Collections.Generic.List<SerialPortLine>();
			Lines = new ReadOnlyCollection<SerialPortLine>(_lines);
			this.encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
		}

		/// <summary>
		/// Remove all lines, optionally keeping the last line
		/// </summary>
		public void Clear(Boolean keepLastLine)
		{
			// The last line is captured before clearing so it can be carried into the next block.
			// This matters when it already belongs to the next block.
			var last = _lines.LastOrDefault();
			_lines.Clear();
			if (keepLastLine && last != null)
				_lines.Add(last);
		}
		public Boolean HasBoxId(Int32 boxNum) => _lines.Any(l => l.Parse()?.BoxID == boxNum);
		public Boolean HasRepeatingBoxId()
		{
			// Lines that fail to parse are skipped. Only parsed lines take part in the duplicate
			// check.
			var parsedLines = _lines.Select(l => l.Parse()).Where(p => p != null).Select(p => p.Value);
			var hashSet = new System.Collections.Generic.HashSet<int>();

			foreach (var item in parsedLines)
			{
				if (!hashSet.Add(item.BoxID))
					return true;
			}

			return false;
		}

		public Boolean HasINLine() => Lines.Any(l =>
		{
			var d = l.Parse();
			return d != null && !(d.Value.IsXmlOrMetadataLine);
		});



		public F3DMetadata? GetMetadata()
		{
			// The scan runs from newest to oldest, so the most recent metadata line wins.
			return Lines.Reverse().Select(l => l.Parse())
				   .Select(l => l?.Metadata).FirstOrDefault(m => m != null);
		}

		public void AddLine(DateTime timestamp, Byte[] rawBytes)
		{
			var line = encoding.GetString(rawBytes);
			_lines.Add(new SerialPortLine(timestamp, rawBytes, line));
		}

		public F3DBlock PopBlock(ChannelMixer channelMixer, Int32 sensorCount, Int32? lastKnownVoltage, Boolean keepLastLine)
		{
			if (Lines.Count == 0)
				throw new InvalidOperationException("Can not pop empty block");

			// When keepLastLine is true, the final line is left out of this block's data, and
			// Clear keeps that same line afterwards.
			var rawLines = Lines.Take(Lines.Count - (keepLastLine ? 1 : 0)).Select(l => l.Parse()).Where(pl => pl != null)
				.Select(pl => pl!.Value).ToArray();
			// The metadata comes from this block's lines only, the newest one winning as in
			// GetMetadata, so a kept last line does not lend its metadata to this block.
			var metadata = rawLines.Select(pl => pl.Metadata).LastOrDefault(m => m != null);
			// Only measurement lines are passed to the channel mixer. Metadata and XML lines would
			// be counted as samples.
			var rawLinesWithoutMetadataOrXML = rawLines.Where(pl => !pl.IsXmlOrMetadataLine).ToArray();
			var timestamps = channelMixer.ApplyMappings(rawLinesWithoutMetadataOrXML, sensorCount);
			Clear(keepLastLine);
			return new F3DBlock(timestamps, sensorCount, metadata, lastKnownVoltage);
		}

		public override String ToString()
		{
			var bob = new StringBuilder();
			foreach (var item in _lines)
			{
				bob.Append(item.ToString());
				bob.Append("\r\n");
			}
			return bob.ToString();
		}
	}
}
