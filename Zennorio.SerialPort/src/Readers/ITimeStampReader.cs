namespace Zennorio.SerialPort.Readers
{
	using System;

	/// <summary>
	/// Interface for component which calculate the time passed from some kind of start time.
	/// </summary>
	public interface ITimeStampReader : ISerialPortBase
	{
		/// <summary>
		/// Sets the start time used in <see cref="ElapsedTime"/>.
		/// </summary>
		void SetStartTime();

		/// <summary>
		/// Gets the elapsed time between the start time set by <see cref="SetStartTime"/> and the current one.
		/// </summary>
		/// <value>The elapsed time since <see cref="SetStartTime"/>.</value>
		TimeSpan ElapsedTime { get; }
	}
}
