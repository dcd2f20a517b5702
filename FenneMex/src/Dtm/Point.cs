namespace FenneMex.Dtm
{
    /// <summary>
    /// Readonly struct, so every field is set once in the constructor and a point never changes
    /// afterwards.
    /// </summary>
    public readonly struct Point
    {
        /// <summary>
        /// Integer index in x-axis
        /// </summary>
        public readonly int IX;
        /// <summary>
        /// Integer index in y-axis
        /// </summary>
        public readonly int IY;
        /// <summary>
        /// Height z-value
        /// </summary>
        public readonly double Z;
        /// <summary>
        /// Creates an integer point type
        /// </summary>
        public Point(int ix, int iy, double z)
        {
            IX = ix;
            IY = iy;
            Z = z;
        }
    }
}
