// Stand-in for the netDxf library (not served by any registry here): the vectors, ACI colours and
// lineweights that FenneMex's DXF code uses. Written from its callers; only the members they use.
using System;

namespace netDxf
{
    public struct Vector2
    {
        public double X { get; }
        public double Y { get; }

        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Lineweight in hundredths of a millimetre (DXF group code 370); the negative values are the
    /// special ones.
    /// </summary>
    public enum Lineweight
    {
        Default = -3,
        ByBlock = -2,
        ByLayer = -1,
    }

    /// <summary>
    /// An AutoCAD Color Index colour (0 by block, 256 by layer, 1-255 the palette) or a true colour.
    /// </summary>
    public class AciColor
    {
        /// <summary>
        /// ACI 7: white on a black background, black on a white one.
        /// </summary>
        public static AciColor Default => new AciColor(7);

        public short Index { get; }
        public bool UseTrueColor { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public bool IsByLayer => !UseTrueColor && Index == 256;
        public bool IsByBlock => !UseTrueColor && Index == 0;

        internal AciColor(short index)
        {
            Index = index;
            int rgb = IndexToRgb(index);
            R = (byte)(rgb >> 16);
            G = (byte)(rgb >> 8);
            B = (byte)rgb;
        }

        /// <summary>
        /// A true colour, 0xRRGGBB as in DXF group code 420.
        /// </summary>
        internal AciColor(int rgb, short index)
        {
            Index = index;
            UseTrueColor = true;
            R = (byte)(rgb >> 16);
            G = (byte)(rgb >> 8);
            B = (byte)rgb;
        }

        /// <summary>
        /// The ACI palette: 1-9 named colours, 10-249 24 hues in steps of 15 degrees, each in five
        /// brightness levels at full (even index) and half (odd index) saturation, 250-255 greys.
        /// </summary>
        static int IndexToRgb(short index)
        {
            int[] named = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            if (index < 0 || index > 255)
                return 0xFFFFFF;
            if (index <= 9)
                return named[index];
            if (index >= 250)
            {
                int grey = 51 + (index - 250) * 204 / 5;
                return (grey << 16) | (grey << 8) | grey;
            }
            int[] levels = { 255, 204, 153, 127, 76 };
            double v = levels[(index % 10) / 2];
            double s = (index % 2 == 0) ? 1.0 : 0.5;
            double h = (index / 10 - 1) * 15.0 / 60.0;
            int sector = (int)Math.Floor(h);
            double f = h - sector;
            double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            double r, g, b;
            switch (sector)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
            return ((int)r << 16) | ((int)g << 8) | (int)b;
        }
    }
}
