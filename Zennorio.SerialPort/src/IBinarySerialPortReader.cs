namespace Zennorio.SerialPort
{
	/// <summary>
	/// The subset of <see cref="System.IO.Stream"/> required (used) by this library.
	/// </summary>
	public interface IBinarySerialPortReader : ISerialPortBase
	{
		/// <summary>
		/// Read the specified buffer, offset and count.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">Count.</param>
		int Read(byte[] buffer, int offset, int count);
	}
}
