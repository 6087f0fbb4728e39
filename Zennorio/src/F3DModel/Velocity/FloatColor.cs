using System;
using System.Globalization;

namespace Zennorio.F3DModel.Velocity
{
    /// <summary>
    /// A colour with channels between 0 and 1.
    /// </summary>
    internal struct FloatColor
    {
        public readonly float R;
        public readonly float G;
        public readonly float B;
        public readonly float A;

        private FloatColor(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static FloatColor FromRGBA(float r, float g, float b, float a)
        {
            return new FloatColor(r, g, b, a);
        }

        /// <summary>
        /// Parses a hexadecimal "RRGGBBAA" string, e.g. "FF0000FF" is opaque red.
        /// </summary>
        public static FloatColor FromString(string rrggbbaa)
        {
            if (rrggbbaa == null || rrggbbaa.Length != 8)
                throw new FormatException("Colour must be given as RRGGBBAA!");

            return new FloatColor(Channel(rrggbbaa, 0), Channel(rrggbbaa, 2), Channel(rrggbbaa, 4), Channel(rrggbbaa, 6));
        }

        private static float Channel(string hex, int index)
        {
            return byte.Parse(hex.Substring(index, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
        }
    }
}
