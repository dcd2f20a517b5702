/*
 * Maps a height to a color by linear interpolation between (height, color) stops, which are
 * expected in ascending height order. Heights at or below the first stop get LowColor, and heights
 * at or above the last stop get the last color. Stops come from the Colors and Values sections of
 * an INI file, keyed 0, 1, 2 and on, or from a built-in set of eleven stops from -5 to 5.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using FenneMex.U;

namespace FenneMex.Dtm
{
    public class ColorTable
    {
        private Color LowColor;
        private (double, Color)[] Table;

        private static readonly char[] Commas = new[] { ',' };

        private static Color ParseColor(string s)
        {
            // Expects "r,g,b". Empty pieces are dropped and pieces past the third are ignored.
            // Fewer than three pieces throws, and values outside 0 to 255 make FromArgb throw. The
            // result is always opaque.
            var parts = s.Split(Commas, StringSplitOptions.RemoveEmptyEntries);
            var r = int.Parse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
            var g = int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
            var b = int.Parse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Color.FromArgb(r, g, b);
        }

        public static ColorTable LoadFile(string filepath)
        {

            var ini = WindowsIniFile.LoadFile(filepath);
            var colors = ini["Colors"];
            var vals = ini["Values"];

            var table = new List<(double, Color)>();
            // Reading stops at the first index missing from either section, so a gap ends the
            // table. If key 0 is missing, the table is empty and table[0] below throws unless
            // LowColor is given.
            for (int i = 0; ; i++)
            {
                var i_str = i.ToString(CultureInfo.InvariantCulture);
                if (!colors.ContainsKey(i_str) || !vals.ContainsKey(i_str))
                {
                    break;
                }

                var c = ParseColor(colors[i_str]);
                var z = double.Parse(vals[i_str], NumberStyles.Float, CultureInfo.InvariantCulture);
                table.Add((z, c));
            }

            var result = new ColorTable();
            result.Table = table.ToArray();
            // LowColor is read from the Colors section and defaults to the first stop's color.
            if (colors.TryGetValue("LowColor", out string lowColor))
            {
                result.LowColor = ParseColor(lowColor);
            }
            else
            {
                result.LowColor = table[0].Item2;
            }
            return result;
        }

        private static readonly Color DefaultLowColor = Color.Blue;
        private static readonly (double, Color)[] DefaultColorTable = new[]
        {
            (-5.0, Color.Blue),
            (-4.0, Color.FromArgb(0, 85, 255)),
            (-3.0, Color.FromArgb(0, 176, 255)),
            (-2.0, Color.FromArgb(0, 255, 205)),
            (-1.0, Color.FromArgb(0, 255, 68)),
            (0.0, Color.FromArgb(158, 255, 0)),
            (1.2, Color.FromArgb(255, 255, 0)),
            (2.0, Color.FromArgb(255, 208, 0)),
            (3.0, Color.FromArgb(255, 182, 0)),
            (4.0, Color.FromArgb(255, 95, 0)),
            (5.0, Color.Red)
        };

        /// <summary>
        /// Create a ColorTable with default values
        /// </summary>
        /// <returns>A default ColorTable</returns>
        public static ColorTable CreateDefault()
        {
            // Every default instance shares the same static stop array.
            return new ColorTable
            {
                Table = DefaultColorTable,
                LowColor = DefaultLowColor
            };
        }

        public Color ColorOfZ(double z)
        {
            int maxZ_index = Table.Length - 1;
            var minZ = Table[0].Item1;
            var maxZ = Table[maxZ_index].Item1;

            // Needs at least one stop. A NaN z fails every comparison and falls through to black
            // at the end.
            if (z <= minZ)
            {
                return LowColor;
            }

            if (z >= maxZ)
            {
                return Table[maxZ_index].Item2; //last color
            }

            for (int i = 1; i < Table.Length; i++)
            {
                var hi = Table[i].Item1;
                if (hi >= z)
                {
                    var lo = Table[i - 1].Item1;
                    var c0 = Table[i - 1].Item2;
                    var c1 = Table[i].Item2;

                    // t0 is the weight of the lower stop. For z 0.6 between 0.0 (158,255,0) and
                    // 1.2 (255,255,0), t0 = 0.6 / 1.2 = 0.5, so R = (int)(0.5 * 255 + 0.5 * 158) =
                    // 206 after truncation, G = 255 and B = 0.
                    var t0 = (hi - z) / (hi - lo);
                    var t1 = 1.0 - t0;
                    return Color.FromArgb(
                        (int)(t1 * c1.R + t0 * c0.R),
                        (int)(t1 * c1.G + t0 * c0.G),
                        (int)(t1 * c1.B + t0 * c0.B));
                }
            }

            return Color.FromArgb(0, 0, 0);
        }
    }
}
