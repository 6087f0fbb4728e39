namespace Zennorio.SerialPort
{
	/// <summary>
	/// The subset of <see cref="System.IO.Stream"/> required (used) by this library.
	/// </summary>
	public interface IBinarySerialPortWriter : ISerialPortBase
	{
		/// <summary>
		/// Write the specified buffer, offset and count.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">Count.</param>
		void Write(byte[] buffer, int offset, int count);
	}

	/// <summary>
	/// Serial port new line.
	/// </summary>
	public enum SerialPortNewLine
	{
		/// <summary>
		/// UNIX Style.
		/// </summary>
		LF,
		/// <summary>
		/// Windows Style.
		/// </summary>
		CRLF,
		/// <summary>
		/// Idiotic Style.
		/// </summary>
		LFCR
	}
}
