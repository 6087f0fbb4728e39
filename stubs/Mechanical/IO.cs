// Stand-in for the Mechanical library: Mechanical.IO (text and binary reader/writer interfaces, Stream adapters).
using System;
using System.IO;
using System.Text;

namespace Mechanical.IO
{
	public interface ITextReader : IDisposable
	{
		// The next character without consuming it, or -1 at the end.
		int Peek();
		// The next character, or -1 at the end.
		int Read();
		// The next line without its line terminator, or null at the end.
		string ReadLine();
		string ReadToEnd();
	}

	public interface ITextWriter : IDisposable
	{
		void Write(char value);
		void Write(string value);
		// Writes the writer's new line string.
		void WriteLine();
		void Flush();
	}

	public interface IBinaryReader : IDisposable
	{
		// Returns the number of bytes read; 0 at the end.
		int Read(byte[] buffer, int offset, int count);
	}

	public interface IBinaryWriter : IDisposable
	{
		void Write(byte[] buffer, int offset, int count);
		void Flush();
	}

	public interface IBinaryStream : IBinaryReader, IBinaryWriter
	{
	}

	public static class IOExtensions
	{
		// UTF-8 unless a byte order mark says otherwise. Disposing the reader closes the stream.
		public static ITextReader ToTextReader(this Stream stream)
			=> new TextReaderAdapter(new StreamReader(stream ?? throw new ArgumentNullException(nameof(stream)), Encoding.UTF8, detectEncodingFromByteOrderMarks: true));

		// Disposing the writer flushes it and closes the stream.
		public static ITextWriter ToTextWriter(this Stream stream, Encoding encoding, string newLine)
			=> new TextWriterAdapter(new StreamWriter(stream ?? throw new ArgumentNullException(nameof(stream)), encoding ?? Encoding.UTF8) { NewLine = newLine ?? Environment.NewLine });
	}

	internal sealed class TextReaderAdapter : ITextReader
	{
		private readonly TextReader reader;

		internal TextReaderAdapter(TextReader reader)
		{
			this.reader = reader;
		}

		public int Peek() => reader.Peek();
		public int Read() => reader.Read();
		public string ReadLine() => reader.ReadLine();
		public string ReadToEnd() => reader.ReadToEnd();
		public void Dispose() => reader.Dispose();
	}

	internal sealed class TextWriterAdapter : ITextWriter
	{
		private readonly TextWriter writer;

		internal TextWriterAdapter(TextWriter writer)
		{
			this.writer = writer;
		}

		public void Write(char value) => writer.Write(value);
		public void Write(string value) => writer.Write(value);
		public void WriteLine() => writer.WriteLine();
		public void Flush() => writer.Flush();
		public void Dispose() => writer.Dispose();
	}

	internal sealed class StreamAdapter : IBinaryStream
	{
		private readonly Stream stream;

		internal StreamAdapter(Stream stream)
		{
			this.stream = stream;
		}

		public int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
		public void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
		public void Flush() => stream.Flush();
		public void Dispose() => stream.Dispose();
	}
}
