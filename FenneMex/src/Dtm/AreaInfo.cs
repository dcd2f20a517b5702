namespace FenneMex.Dtm
{
    public class AreaInfo
    {
        /// <summary>
        /// 32 = 4 ints (16 bytes) + 2 doubles (16 bytes).
        /// </summary>
        internal const int SIZE = 32; // in bytes

        public int Xgrid { get; set; }         // .Point.Y.Grid! (Old v1.0 DTMs)
        public int Ygrid { get; set; }         // .Point.X.Grid! (Old v1.0 DTMs)

        /// <summary>
        /// Holds a running total, which is why the text dump prints differences between consecutive
        /// entries.
        /// </summary>
        public int Area { get; set; }          // ((grid_z + 1) * 64)² in v2.0
        public int Unknown1 { get; set; }      // 0x04000000 in v1.0 and 0xFC000000 in v2.0   (4 bytes)
        public uint TimestampUnix { get; set; } // UNIX timestamp.
        public int Unknown3 { get; set; }      // 0xC000 in v1.0 and 0x0C000000 in v2.0       (4 bytes)
        public double ZMax { get; set; }       // (8 bytes)
        public double ZMin { get; set; }       // (8 bytes)
    }
}
