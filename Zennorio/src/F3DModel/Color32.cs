namespace Zennorio.F3DModel
{
    /// <summary>
    /// A 32 bit colour of one map pixel; all zero is transparent (no data).
    /// </summary>
    public struct Color32
    {
        public readonly byte A;
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;

        /// <summary>
        /// The alpha channel comes first.
        /// </summary>
        public Color32(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }
    }
}
