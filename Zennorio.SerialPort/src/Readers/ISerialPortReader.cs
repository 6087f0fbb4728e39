namespace Zennorio.SerialPort.Readers
{
	/// <summary>
	/// Reads a value from text or binary source.
	/// </summary>
	/// <typeparam name="T">The value type to read.</typeparam>
	public interface ISerialPortReader<T> : ISerialPortBase
	{
		/// <summary>
		/// Attempts to read a value from the source.
		/// </summary>
		/// <returns><value>true</value> if successful, <value>false</value> on end of stream.</returns>
		/// <param name="data">The read value.</param>
		bool Read(out T data);
	}
}
