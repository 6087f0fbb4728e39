namespace Zennorio.Common.Bluetooth
{
	/// <summary>
	/// The connectors' Bluetooth error states.
	/// </summary>
	public enum BluetoothError
	{
		/// <summary>
		/// No specific Zennorio error.
		/// </summary>
		Unspecified = 0,
		/// <summary>
		/// The adapter is not found - unable to use Bluetooth.
		/// </summary>
		AdapterNotFound = 1,
		/// <summary>
		/// The adapter is disabled - should prompt the user to enable it.
		/// </summary>
		AdapterDisabled = 2,
		/// <summary>
		/// Could not connect to the connector.
		/// </summary>
		FailedToConnect = 3,
		/// <summary>
		/// Missing permission (no "authorization" given by the OS).
		/// </summary>
		PermissionDenied = 4,
		/// <summary>
		/// An error occured while trying to read data from the connector.
		/// </summary>
		ParseError = 5,
		// The same errors under the names that the app and the Bluetooth reader use.
		Unknown = Unspecified, Other = Unspecified,
		AdapterNotAvailable = AdapterNotFound, NoBluetoothSupport = AdapterNotFound,
		AdapterIsNotTurnedOn = AdapterDisabled,
		ConnectionFailed = FailedToConnect, ConnectionError = FailedToConnect,
		ParsingError = ParseError
	}
}
