using System;
using System.Globalization;
using System.Linq;

namespace Zennorio.F3DModel
{
    /// <summary>
    /// GPS coordinate given by latitude and longitude.
    /// </summary>
    public readonly struct GpsCoordinate : IEquatable<GpsCoordinate>
    {
        /// <summary>
        /// Constructs a GPS coordinate with the specified latitude and longitude.
        /// </summary>
        public GpsCoordinate(double latitude, double longitude)
        {
            // NaN fails every comparison, so without this explicit check it would pass the range
            // test. Both bounds are inclusive: -90 and 90 are accepted.
            if (double.IsNaN(latitude) || latitude < -90.0 || latitude > 90.0)
            {
                throw new ArgumentOutOfRangeException(nameof(latitude), latitude, $"Invalid latitude: {latitude}!");
            }

            // Both -180 and 180 are accepted and stay distinct values, so they compare unequal
            // although they name the same meridian.
            if (double.IsNaN(longitude) || longitude < -180.0 || longitude > 180.0)
            {
                throw new ArgumentOutOfRangeException(nameof(longitude), longitude, $"Invalid longitude: {longitude}!");
            }

            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Type of a <see cref="GpsCoordinate"/> string.
        /// </summary>
        public enum StringFormat
        {
            /// <summary>
            /// Display format: format for human reading, uses decimal points.
            /// </summary>
            Display,
            /// <summary>
            /// Display format with fixed length component: always uses 6 digits after the decimal
            /// point, which makes the string length fixed.
            /// </summary>
            DisplayFixedLength,
            /// <summary>
            /// We use this format for the serialization: we need that the original value can be
            /// restored from the string to equality.
            /// Note: there is no good way to print a double value to a string, so that it can be
            /// parsed back to the identical value, best way is to use round trip format for compatibility,
            /// less ideally, but nontheless acceptable I use ToString(RoundTrip) that produces the smallest
            /// string representation that will give the same number back.
            /// See: https://stackoverflow.com/questions/15684709/how-can-i-convert-an-exact-string-representation-of-a-double-back-to-a-double-va/15684753#15684753
            /// </summary>
            RoundTrip,
        }

        /// <summary>
        /// Gets the latitude.
        /// </summary>
        public double Latitude { get; }
        /// <summary>
        /// Gets the longitude.
        /// </summary>
        public double Longitude { get; }

        /// <summary>
        /// Gets the string representation of this instance.
        /// </summary>
        /// <param name="format">String format.</param>
        /// <returns>String representation of this instance.</returns>
        public string ToString(StringFormat format)
        {
            switch (format)
            {
                case StringFormat.Display:
                    // Up to 6 decimals with trailing zeros dropped, e.g. 47.5 gives "47.5". Longer
                    // fractions are rounded and do not parse back to the same value.
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.######}, {1:0.######}", Latitude, Longitude);
                case StringFormat.DisplayFixedLength:
                    // Always 6 decimals, e.g. 47.5 gives "47.500000".
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", Latitude, Longitude);
                case StringFormat.RoundTrip:
                    // No space after the comma here, unlike the display formats. Invariant culture
                    // keeps '.' as the decimal separator on every device locale.
                    return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", Latitude, Longitude);
                default:
                    throw new NotImplementedException($"Unknown format: {format}!");
            }
        }

        /// <summary>
        /// Gets the round trip string representation of this instance.
        /// </summary>
        /// <returns>String representation of this instance.</returns>
        /// <see cref="StringFormat"/>
        public override string ToString()
        {
            // Round trip is the default so that ToString output can always be read back by
            // ParseRoundTrip to an equal value.
            return ToString(StringFormat.RoundTrip);
        }

        /// <summary>
        /// Returns the <see cref="GpsCoordinate"/> represented by a <see cref="string"/>.
        /// </summary>
        /// <remarks>We accept both the RoundTrip and the Display formats.</remarks>
        public static GpsCoordinate ParseRoundTrip(string str)
        {
            // Null and empty input raise ArgumentException, not FormatException.
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentException("Null or empty string!");
            }

            // Splits at the first comma. A second comma stays in the longitude part and makes its
            // parse throw FormatException.
            var p = str.IndexOf(',');
            if (p == -1)
            {
                throw new FormatException("Separator not found!");
            }

            var latStr = str.Substring(0, p);
            var lonStr = str.Substring(p + 1);
            // NumberStyles.Float allows surrounding whitespace, which is why the ", " of the
            // display formats parses. Values out of range are rejected by the constructor with
            // ArgumentOutOfRangeException.
            var lat = double.Parse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture);
            var lon = double.Parse(lonStr, NumberStyles.Float, CultureInfo.InvariantCulture);
            return new GpsCoordinate(lat, lon);
        }

        /// <summary>
        /// Is this <see cref="GpsCoordinate"/> equals to another object.
        /// </summary>
        public bool Equals(GpsCoordinate other)
        {
            // Exact double comparison with no tolerance. Use the round trip format when a stored
            // value must compare equal after reloading.
            return Latitude == other.Latitude && Longitude == other.Longitude;
        }

        /// <summary>
        /// Exact object comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is GpsCoordinate)
            {
                var other = (GpsCoordinate)obj;
                return Equals(other);
            }

            return false;
        }

        /// <summary>
        /// Gets the hash code of this <see cref="GpsCoordinate"/>.
        /// </summary>
        public override int GetHashCode()
        {
            // XOR is symmetric, so swapped values such as (10, 20) and (20, 10) share a hash but
            // still compare unequal.
            return Latitude.GetHashCode() ^ Longitude.GetHashCode();
        }

        /// <summary>
        /// Exact equal operator.
        /// </summary>
        public static bool operator ==(GpsCoordinate left, GpsCoordinate right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Exact non equal operator.
        /// </summary>
        public static bool operator !=(GpsCoordinate left, GpsCoordinate right)
        {
            return !(left == right);
        }
    }
}
