/*
 * Turns a byte stream into text chunks. Each Read fetches up to 1024 bytes and decodes them with
 * one stateful Decoder, so a multi-byte character split across two reads is completed on the next
 * call.
 */
using System.Text;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Readers
{
    public class TextDecodingReader : ISerialPortReader<string>
    {
        private readonly byte[] byteBuffer = new byte[1024];
        private readonly char[] charBuffer;
        private readonly IBinarySerialPortReader reader;
        private readonly Encoding encoding;
        private Decoder decoder;

        public TextDecodingReader(IBinarySerialPortReader reader, Encoding encoding)
        {
            Ensure.That(reader).NotNull();
            Ensure.That(encoding).NotNull();
            // Sized for the largest character count that 1024 bytes can produce in this encoding,
            // so GetChars always fits.
            charBuffer = new char[encoding.GetMaxCharCount(byteBuffer.Length)];
            this.reader = reader;
            this.encoding = encoding;
            decoder = this.encoding.GetDecoder();
        }

        public void Close()
        {
            try
            {
                reader.Close();
            }
            finally
            {
                decoder = null;
            }
        }

        public bool IsOpen => reader.IsOpen;

        public bool Read(out string data)
        {
            int byteCount = reader.Read(byteBuffer, 0, byteBuffer.Length);

            // 0 bytes means the reader closed (e.g. the port was closed), so we close the converter and the stream too:
            if (byteCount == 0)
            {
                // Zero bytes is taken as end of stream, so the inner reader is closed and false is
                // returned.
                Close();
                data = null;
                return false;
            }
            int charCount = decoder.GetChars(byteBuffer, 0, byteCount, charBuffer, 0);
            if (charCount > 0)
            {
                data = new string(charBuffer, 0, charCount);
            }
            else
            {
                // Bytes the decoder holds back as an incomplete character produce an empty string,
                // and Read still returns true.
                data = string.Empty;
            }
            return true;
        }
    }
}
