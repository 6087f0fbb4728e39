namespace System.IO.Ports
{
	/// <summary>
	/// Serial error.
	/// </summary>
	public enum SerialError
	{
		/// <summary>
		/// RXOver.
		/// </summary>
		RXOver = 1,
		/// <summary>
		/// Overrun.
		/// </summary>
		Overrun = 2,
		/// <summary>
		/// RXParity.
		/// </summary>
		RXParity = 4,
		/// <summary>
		/// Frame.
		/// </summary>
		Frame = 8,
		/// <summary>
		/// TXFull.
		/// </summary>
		TXFull = 256
	}
}
