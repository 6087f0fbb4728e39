/*
 * Encodes text and writes the bytes to a binary serial writer in chunks of at most 1024
 * characters. One Encoder is kept across calls with flush set to false, so a character split
 * between chunks or calls, such as a surrogate pair, stays pending until its rest arrives. Close
 * flushes those pending bytes before closing the underlying writer.
 */
using System;
using System.Text;
using Mechanical.Conditions;
using Mechanical.Core;

// ReSharper disable once CheckNamespace
namespace Zennorio.SerialPort.Writers
{
    public class TextEncodingWriter : ISerialPortWriter<string>, ISerialPortWriter<Substring>
    {
        private readonly char[] charBuffer = new char[1024];
        private readonly byte[] byteBuffer;
        private readonly IBinarySerialPortWriter writer;
        private readonly Encoding encoding;
        private Encoder encoder;

        public TextEncodingWriter(
            [NotNull] IBinarySerialPortWriter writer,
            [NotNull] Encoding encoding)
        {
            Ensure.That(encoding).NotNull();

            // Sized for the worst case of a full 1024-character chunk, so any GetBytes call below
            // fits.
            this.byteBuffer = new byte[encoding.GetMaxByteCount(charBuffer.Length)];
            this.writer = writer;
            this.encoding = encoding;
            this.encoder = this.encoding.GetEncoder();
        }

        public void Close()
        {
            if (writer.IsOpen)
            {
                var byteCount = encoder.GetBytes(charBuffer, 0, 0, byteBuffer, 0, true);

                writer.Write(byteBuffer, 0, byteCount);

                writer.Close();
            }

            encoder = null;
        }

        public bool IsOpen => writer.IsOpen;

        public void Write(string data)
        {
            Write(new Substring(data));
        }

        public void Write(Substring data)
        {
            if (data.Origin.NullReference())
            {
                throw new ArgumentException("Unable to write null to serial port!").StoreFileLine();
            }

            var charsWritten = 0;
            while (charsWritten != data.Length)
            {
                // A 2500-character string goes out as chunks of 1024, 1024 and 452.
                var charsToWrite = Math.Min(charBuffer.Length, data.Length - charsWritten);

                data.Origin.CopyTo(data.StartIndex + charsWritten, charBuffer, 0, charsToWrite);

                var byteCount = encoder.GetBytes(charBuffer, 0, charsToWrite, byteBuffer, 0, false);

                writer.Write(byteBuffer, 0, byteCount);

                charsWritten += charsToWrite;
            }
        }
    }
}
