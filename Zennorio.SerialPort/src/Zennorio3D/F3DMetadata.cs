/*
 * Parses two kinds of device metadata lines into an immutable F3DMetadata value: a battery
 * reading, an optional GPS position, an optional GPS timestamp and a version character. The '>>>'
 * form goes through TryParse, which matches the header with a regex and passes the trailing field
 * to TryParseGps, which splits it into a position and a date and time. The tag form with <f2> and
 * <f1> goes through TryParseXml, which reads the battery and passes the <f1> content to the
 * comma-separated coordinate parser. Both paths share TryParseNmeaDegree and the GpsPos range
 * checks. Parse and ParseXml only wrap the Try methods and throw on failure.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zennorio.SerialPort.Zennorio3D
{
	public readonly partial struct F3DMetadata
	{
		/// <summary>
		/// Version given to tag-form metadata, which carries no version letter; the '&gt;&gt;&gt;'
		/// form takes its version from a word character, which can never be this value.
		/// </summary>
		const char XmlVersionChar = '\0';
		/// <summary>
		/// Group 1 is one word character, group 2 the battery digits, and group 3 everything up to
		/// the next comma, possibly empty; the match is not anchored, so text before '&gt;&gt;&gt;'
		/// is ignored.
		/// </summary>
		private static readonly Regex MetadataRegex = new Regex(@">>>(\w),(\d+),([^,]*)", RegexOptions.Compiled);
		private static readonly char[] CardinalDirectionChars = { 'N', 'S', 'W', 'E' };
		/// <summary>
		/// The first group is greedy, so the last two digits before the dot become minutes and all
		/// earlier digits become degrees: '2239.8799' splits into 22 and 39.8799.
		/// </summary>
		private static readonly Regex NmeaDegMinRegex = new Regex(@"^(\d+)(\d\d\.\d+)$", RegexOptions.Compiled);
		/// <summary>
		/// The closing tag contains a literal backslash, as in &lt;f2&gt;77&lt;\f2&gt;, and only
		/// digits are accepted, so a sign or decimal point makes the match fail.
		/// </summary>
		private static readonly Regex VoltageRegex = new Regex(@"<f2>([0-9]+)<\\f2>", RegexOptions.Compiled);
		private static readonly Regex NmeaRegex = new Regex(@"<f1>([^<]+)<\\f1>", RegexOptions.Compiled);

		/// <summary>
		/// Only non-negative values pass; it runs after Int32.TryParse, which already fails on
		/// digit strings too large for Int32.
		/// </summary>
		internal static Boolean IsValidBattery(int battery)
		{
			return battery >= 0;
		}

		public Int32 Battery { get; }
		public GpsPos? GpsPosition { get; }
		public DateTime? GpsTimestamp { get; }
		public Char Version { get; }

		public F3DMetadata(Int32 battery, GpsPos? gpsPosition, DateTime? gpsTimestamp, Char version)
		{
			Battery = battery; GpsPosition = gpsPosition; GpsTimestamp = gpsTimestamp; Version = version;
		}

		public override String ToString()
		{
			// The timestamp uses the sortable 's' pattern, and missing parts are replaced by
			// placeholder text so all four fields always appear.
			return String.Format("{0}; {1}; {2}; {3}", Version, Battery, GpsPosition != null ? GpsPosition.ToString() : "no position", GpsTimestamp != null ? GpsTimestamp.Value.ToString("s") : "no timestamp");
		}

		/// <summary>
		/// Weak check for lines however, we need it due to timeouts and concurrent data being transmitted to the logger
		/// </summary>
		public static Boolean HasLineStartMarker(String str)
		{
			// A null string counts as having no marker, and the marker may appear anywhere in the
			// line, not only at its start.
			return (str?.IndexOf(">>>", StringComparison.Ordinal) ?? -1) != -1;
		}
		public static F3DMetadata Parse(String str)
		{
			if (TryParse(str, out var m, out var error))
				return m;

			// TryParse's own message is used when there is one, and the offending input is always
			// appended in parentheses.
			throw new FormatException((!String.IsNullOrEmpty(error) ? error + " (" + str + ")" : "Failed to parse metadata line! (" + str + ")"));
		}

		public static Boolean TryParse(String str, out F3DMetadata metadata, out String error)
		{
			metadata = default;
			error = null;

			try
			{
				if (String.IsNullOrEmpty(str))
				{
					error = "String is " + (str == null ? "null" : "empty") + "!";
					return false;
				}

				var m = MetadataRegex.Match(str);

				// Line start: ">>>"
				// HW version letter
				// Battery
				// GPS string or nothing

				if (!m.Success)
				{
					error = "Regex mismatch!";
					return false;
				}

				String version = m.Groups[1].Value;
				if (String.IsNullOrEmpty(version) || version.Length != 1)
				{
					error = "Invalid version part!";
					return false;
				}

				// An overflowing or negative battery value rejects the whole line.
				if (!Int32.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var battery) || !IsValidBattery(battery))
				{
					error = "Invalid battery part!";
					return false;
				}

				// GPS problems do not fail the line: position and timestamp stay null, the GPS
				// message stays in error, and true is still returned, so callers must go by the
				// return value rather than by error.
				TryParseGps(m.Groups[3].Value, out GpsPos? position, out var timestamp, out error);
				metadata = new F3DMetadata(battery, position, timestamp, version[0]);

				return true;
			}
			catch (Exception ex)
			{
				// Any exception raised while parsing becomes a false result that carries the
				// exception's message.
				error = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// GPS string (optional): position, date (ddMMyy) and UTC time (hhmmss), separated by spaces.
		/// </summary>
		static void TryParseGps(String str, out GpsPos? position, out DateTime? timestamp, out String error)
		{
			position = null;
			timestamp = null;
			error = null;

			//INFO: No need to have spaces removed, as they are a sign of not a valid GPS item

			if (String.IsNullOrEmpty(str))
			{
				error = "Empty GPS string!";
				return;
			}

			// The expected shape is '<position> <ddMMyy> <hhmmss>'; any space-separated parts
			// after the third are ignored.
			var parts = str.Split(' ');
			if (parts.Length < 3)
			{
				error = "At least 3 GPS parts expected!";
				return;
			}

			// The two calls are independent: a bad position does not stop the timestamp from
			// parsing, and when both fail, error holds the timestamp message.
			TryParseGpsPos(parts[0], out position, ref error);
			TryParseGpsTimestamp(parts[1], parts[2], out timestamp, ref error);
		}

		static void TryParseGpsPos(String str, out GpsPos? position, ref String error)
		{
			position = null;
			if (String.IsNullOrEmpty(str))
			{
				error = "No GPS position component!";
				return;
			}

			// GPS: Latitude Indicator Longitude Indicator

			var gpsParts = str.Split(CardinalDirectionChars);

			// Splitting on N, S, W and E gives three parts only when exactly two such letters
			// occur: '2239.8799S17124.0128E' gives '2239.8799', '17124.0128' and ''.
			if (gpsParts.Length != 3)
			{
				error = "2 letters expected in GPS position!";
				return;
			}

			// Cache latitude
			if (!TryParseNmeaDegree(gpsParts[0], out var lat) || GpsPos.IsInvalidLatitude(lat))
			{
				error = "Invalid GPS latitude!";
				return;
			}

			// Cache longitude
			if (!TryParseNmeaDegree(gpsParts[1], out var lon) || GpsPos.IsInvalidLongitude(lon))
			{
				error = "Invalid GPS longitude!";
				return;
			}

			// The first indicator sits right after the latitude text, at index 9 in the example
			// above; the second is taken as the last character.
			var southNorth = str[gpsParts[0].Length];
			var eastWest = str[str.Length - 1];

			// Southern latitudes and western longitudes are negated; because the valid ranges are
			// symmetric, the sign change cannot push a checked value out of range.
			if (southNorth == 'S')
				lat = -lat;
			else if (southNorth != 'N')
			{
				error = $"GPS: Unknown Nort-South indicator: \"{southNorth}\"!";
				return;
			}

			if (eastWest == 'W')
				lon = -lon;
			else if (eastWest != 'E')
			{
				error = $"GPS: Unknown East-West indicator: \"{eastWest}\"!";
				return;
			}

			position = new GpsPos(lat, lon);
		}

		/// <summary>
		/// On actual field devices, the coordinate is not in "NMEA Degrees" but in
		/// "degrees + minutes where the minutes are decimal-values" but stored as float..
		/// </summary>
		static Boolean TryParseNmeaDegree(String str, out Double value)
		{
			value = Double.NaN;
			if (String.IsNullOrEmpty(str))
				return false;

			var match = NmeaDegMinRegex.Match(str.Trim());

			if (!match.Success)
				return false;
			if (!Int32.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
				return false;
			if (!Double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var m))
				return false;
			// Degrees plus decimal minutes: 22 + 39.8799 / 60 is about 22.664665, and '17124.0128'
			// gives 171 + 24.0128 / 60, about 171.400213.
			value = (d + (m / 60d));

			return true;
		}

		static void TryParseGpsTimestamp(String dateStr, String timeStr, out DateTime? timestamp, ref String error)
		{
			timestamp = null;

			// AssumeUniversal together with AdjustToUniversal yields a UTC-kind date, so the
			// combined timestamp is UTC.
			if (!DateTime.TryParseExact(dateStr, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
			{
				error = "Failed to parse GPS date component!";
				return;
			}
			// '155909' becomes 15:59:09; for a TimeSpan, the hh specifier accepts hours 00 to 23.
			if (!TimeSpan.TryParseExact(timeStr, "hhmmss", CultureInfo.InvariantCulture, TimeSpanStyles.None, out var time))
			{
				error = "Failed to parse GPS time component!";
				return;
			}

			timestamp = date + time;
		}

		#region NEW XML/NMEA FORMAT
		public readonly struct GpsPos
		{
			internal GpsPos(Double latitude, Double longitude)
			{
				// Rejects NaN and out-of-range values; the parsers in this struct run the same
				// checks before constructing, so they never reach these throws.
				if (IsInvalidLatitude(latitude))
					throw new ArgumentOutOfRangeException(nameof(latitude), latitude, $"Invalid latitude: {latitude}!");
				if (IsInvalidLongitude(longitude))
					throw new ArgumentOutOfRangeException(nameof(longitude), longitude, $"Invalid longitude: {longitude}!");

				Latitude = latitude;
				Longitude = longitude;
			}

			public Double Latitude { get; }
			public Double Longitude { get; }
			/// <summary>
			/// The invariant culture keeps the dot as the decimal separator; up to six decimals are
			/// printed, with trailing zeros dropped.
			/// </summary>
			public override String ToString() => String.Format(CultureInfo.InvariantCulture, "{0:0.######}, {1:0.######}", Latitude, Longitude);

			internal static Boolean IsInvalidLatitude(Double latitude) => Double.IsNaN(latitude) || latitude < -90 || latitude > 90;
			internal static Boolean IsInvalidLongitude(Double longitude) => Double.IsNaN(longitude) || longitude < -180 || longitude > 180;
		}

		//XML METADATA:
		//<f2>77<\f2> battery
		//<f1>2239.8799,S,17124.0128,E<\f1> gps
		// The version char is set to '\0' if this xml metadata is used.

		public static F3DMetadata ParseXml(String str)
		{
			if (TryParseXml(str, out var m, out var error))
				return m;

			throw new FormatException((!String.IsNullOrEmpty(error) ? error + " (" + str + ")" : "Failed to parse \"XML\" line! (" + str + ")"));
		}

		public static Boolean TryParseXml(String str, out F3DMetadata metadata, out String error)
		{
			metadata = default;
			error = null;

			try
			{
				if (String.IsNullOrEmpty(str))
				{
					error = "String is " + (str == null ? "null" : "empty") + "!";
					return false;
				}

				var voltageMatch = VoltageRegex.Match(str);

				if (!voltageMatch.Success)
				{
					error = "VoltageRegex mismatch!";
					return false;
				}
				if (!Int32.TryParse(voltageMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var battery) || !IsValidBattery(battery))
				{
					error = "Invalid battery part!";
					return false;
				}

				// A missing or invalid <f1> part still produces metadata without a position, and
				// the NMEA message stays in error even though true is returned.
				if (TryParseNmea(str, out var position, out error))
				{
					// The tag form carries no GPS date or time, so the timestamp is always null
					// here.
					metadata = new F3DMetadata(battery, position, null, XmlVersionChar);
					return true;
				}

				// GPS is optional
				metadata = new F3DMetadata(battery, null, null, XmlVersionChar);
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		static Boolean TryParseNmea(String str, out GpsPos? position, out String error)
		{
			position = null;

			var nmeaMatch = NmeaRegex.Match(str);

			if (!nmeaMatch.Success)
			{
				error = "NmeaRegex mismatch!";
				return false;
			}

			if (!IsValidNmeaCoordinate(nmeaMatch.Groups[1].Value)) //2239.8829,S,17124.0081,E
			{
				error = "Invalid NMEA string!";
				return false;
			}

			if (!TryParseNmeaCoordinate(nmeaMatch.Groups[1].Value, out var lat, out var lon, out error))
				return false;

			position = new GpsPos(lat, lon);
			return true;
		}
		#region "NMEA"

		static Boolean IsValidNmeaCoordinate(String str)
		{
			str = str.TrimStart();
			// Input that starts with four commas has empty leading fields and is treated as having
			// no coordinate.
			if (str.StartsWith(",,,,", StringComparison.Ordinal))
				return false;

			return true;
		}

		static Boolean TryParseNmeaCoordinate(String str, out Double latitude, out Double longitude,
			out String error)
		{
			latitude = longitude = Double.NaN;
			error = null;

			if (String.IsNullOrEmpty(str))
			{
				error = "NMEA string is empty!";
				return false;
			}

			str = str.TrimStart();
			// Both prefixes are seven characters long, so stripping by the $GNGLL length works for
			// either one.
			if (str.StartsWith("$GNGLL,", StringComparison.Ordinal) ||
				str.StartsWith("$GPGLL,", StringComparison.Ordinal))
				str = str.Substring("$GNGLL,".Length);

			// GNGLL,
			// DDMM.MMMM,N,DDDMM.MMMM,E,HHMMSS.SS,A,A*68
			// GNGLL,0258.01951,S,04040.64115,W,155909.50,A,A*5A

				var coordinateParts = str.Split(',');
			// Only the first four fields are used; time and status fields after them are ignored.
			// For '0258.01951,S,04040.64115,W,...' the latitude is 2 + 58.01951 / 60, about
			// 2.966992, and the longitude is 40 + 40.64115 / 60, about 40.67735, and both are then
			// negated.
			if (coordinateParts.Length < 4)
			{
				error = "Splitting at comma should produce at least NMEA 4 parts!";
				return false;
			}
			if (!TryParseNmeaDegree(coordinateParts[0], out latitude) || GpsPos.IsInvalidLatitude(latitude))
			{
				error = "Invalid latitude!";
				return false;
			}
			if (!TryParseNmeaDegree(coordinateParts[2], out longitude) || GpsPos.IsInvalidLongitude(longitude))
			{
				error = "Invalid longitude!";
				return false;
			}
			// The indicators here are whole comma-separated fields, so 'S' must stand alone; a
			// lowercase or padded letter is rejected.
			if (coordinateParts[1] == "S")
			{
				latitude = -latitude;
			}
			else if (coordinateParts[1] != "N")
			{
				error = $"Unknown Nort-South indicator: \"{coordinateParts[1]}\"!";
				return false;
			}

			if (coordinateParts[3] == "W")
			{
				longitude = -longitude;
			}
			else if (coordinateParts[3] != "E")
			{
				error = $"Unknown East-West indicator: \"{coordinateParts[3]}\"!";
				return false;
			}

			return true;
		}
		#endregion
		#endregion
	}
}
