using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace FenneMex.DtmEx
{
    [DebuggerDisplay("AreaRecord {PositionGrid} {Offset} {TimestampUnix} {ZMax} {ZMin}")]
    [StructLayout(LayoutKind.Sequential)]
    public struct AreaRecord // Values in a DTM File
    {
        /// <summary>
        /// Y is stored before X, and ToBinaryWriter keeps that same order.
        /// </summary>
        public int PositionYgrid; // Point.Y of the Grid quadrant's left corner
        public int PositionXgrid; // Point.X of the Grid quadrant's left corner
        public long Offset; // to HEADER (8 bytes) & Area Start ("Size")
        public long TimestampUnix;
        public float ZMax;
        public float ZMin;

        public Point PositionGrid
        {
            get { return new Point(PositionXgrid, PositionYgrid); }
            set
            {
                PositionYgrid = value.Y;
                PositionXgrid = value.X;
            }
        }

        /// <summary>
        /// Writes the fields in declaration order, with no padding, for 32 bytes in total.
        /// </summary>
        public void ToBinaryWriter(BinaryWriter bw)
        {
            bw.Write(PositionYgrid);
            bw.Write(PositionXgrid);
            bw.Write(Offset);
            bw.Write(TimestampUnix);
            bw.Write(ZMax);
            bw.Write(ZMin);
        }

        internal static readonly uint SizeExternal = (uint)Marshal.SizeOf<AreaRecord>();
    }
}
