namespace Zennorio.SerialPort
{
	/// <summary>
	/// Base interface used by serial port readers / writers.
	/// </summary>
	public interface ISerialPortBase
	{
		/// <summary>
		/// Closes this reader or writer.
		/// </summary>
		void Close();

		/// <summary>
		/// Value indicating whether this reader or writer is currently open.
		/// </summary>
		/// <value><c>true</c> if is open; otherwise, <c>false</c>.</value>
		bool IsOpen { get; }
	}
}
