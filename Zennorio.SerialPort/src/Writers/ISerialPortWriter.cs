namespace Zennorio.SerialPort.Writers
{
	/// <summary>
	/// Writes values to a text or binary serial port output. In contrast to
	/// <see cref="System.IO.StreamWriter"/>, implementations do not need to be convenient as they
	/// should have purpose-specific functionality.
	/// </summary>
	/// <typeparam name="T">The value type to write.</typeparam>
	public interface ISerialPortWriter<in T> : ISerialPortBase
	{
		/// <summary>
		/// Writes a value to the serial port output.
		/// </summary>
		/// <param name="data">The data to write.</param>
		void Write(T data);
	}
}
