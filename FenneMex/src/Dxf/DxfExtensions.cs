/*
 * Converts netDxf values for SVG output: ToPoint keeps only X and Y, and ToSvgString picks a color
 * string.
 */
using System;
using netDxf;
using static System.FormattableString;
using System.Windows;

namespace FenneMex.Dxf
{
    public static class DxfExtensions
    {
        public static Point ToPoint(this Vector3 pt) => new Point(pt.X, pt.Y);

        /// <summary>
        /// ByLayer and ByBlock give null; true colors and colors other than index 7 give #RRGGBB,
        /// such as #FF8000; index 7 follows the background option.
        /// </summary>
        public static String ToSvgString(this AciColor c, ConversionOptions opts)
        {
            if (c.IsByLayer || c.IsByBlock)
                return null;
            if (c.UseTrueColor || c.Index != 7)
                return Invariant($"#{c.R:X2}{c.G:X2}{c.B:X2}");
            // white color
            if ((opts & ConversionOptions.BACKGROUND_BLACK) != 0)
                return "white";
            return "black";
        }
    }
}
