namespace Zennorio.SerialPort.Zennorio3D
{
	/// <summary>
	/// Represents messages which a connector may send when messed with.
	/// </summary>
	[System.Flags]
	public enum F3DStatus
	{
		/// <summary>
		/// The connector is OK, nothing special happening.
		/// </summary>
		OK,
		/// <summary>
		/// The connector is probably missing one or two sensors.
		/// </summary>
		MissingSensor = 1<<0,
		/// <summary>
		/// The connector has more options then the standard ones (Eg: KK, KRT, RKT)
		/// </summary>
		ExtraSensor = 1<<1,
		/// <summary>
		/// A sensor has been tapped, but the given result does not belong to a known option.
		/// </summary>
		TappedSensorUnknown = 1<<2,
		/// <summary>
		/// The connector is probably spitting out <em>noisy</em> data.
		/// </summary>
		NoisySensor = 1<<3,
		/// <summary>
		/// Set when a given text line is only an XML / Metadata information line, not a measurement.
		/// </summary>
		XmlOrMetadataLineOnly = 1<<4,
		// Names used by the app and the layer: Ok is OK; a metadata-only block (no time row) is
		// neither stored nor an error.
		Ok = OK, GoodRecording = XmlOrMetadataLineOnly, TappedOnly = XmlOrMetadataLineOnly
	};
}
