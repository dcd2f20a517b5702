/*
 * Formats longitude/latitude points as degrees, minutes and seconds with hemisphere letters, and
 * offers planar geometry on Point: Euclidean distance and a point-in-polygon test. Formatting runs
 * ToStringHDMS into DegreesToStringHDMS, which wraps the angle with Modulo and pads the seconds
 * with PadNumber; X is always longitude and Y latitude.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace FenneMex.MapData
{
    /// <summary>System.Windows.Pointの拡張メソッド</summary>
    public static class SystemWindowsPointExtensions
    {
        #region 度数表記でスーパー便利

        // 入出力とも、Ｘ＝経度、Ｙ＝緯度で統一する

        /// <summary>浮動小数modを行う</summary>
        private static double Modulo(double a, int b)
        {
            // a is cast to int before the integer division, so the quotient drops toward zero
            // while the fraction survives in the remainder. A remainder whose sign differs from b
            // is shifted by b: Modulo(-190, 360) gives -190, then 170.
            int quotient = (int)a / b;
            double remainder = a - (double)quotient * b;
            if (remainder * b < 0.0)
            {
                return remainder + b;
            }
            return remainder;
        }

        private static string PadNumber(double x, int decimalDigits, int fractionDigits)
        {
            // With no fraction digits the value is truncated and zero-padded, so 7.9 with two
            // digits gives "07". Otherwise the integer part is left-padded with spaces to
            // decimalDigits characters, so 5.25 gives " 5.25".
            if (fractionDigits == 0)
            {
                return ((int)x).ToString(FormattableString.Invariant($"D0{decimalDigits}"), CultureInfo.InvariantCulture);
            }
            var xx = x.ToString(FormattableString.Invariant($"F{fractionDigits}"), CultureInfo.InvariantCulture);
            var pos_dot = xx.IndexOf('.');
            var sb = new StringBuilder();
            for (var i = pos_dot; i < decimalDigits; i++)
            {
                sb.Append(' ');
            }
            sb.Append(xx);
            return sb.ToString();
        }

        private static void DegreesToStringHDMS(StringBuilder sb, string hemispheres, double degrees, int fractionDigits)
        {
            // Wraps into [-180, 180): 200 becomes Modulo(380, 360) - 180 = -160, shown as 160°
            // with the second hemisphere letter.
            double wrapped = Modulo(degrees + 180.0, 360) - 180.0;
            double totalSeconds = Math.Abs(3600.0 * wrapped);
            double scale = Math.Pow(10.0, fractionDigits);
            int wholeDegrees = (int)Math.Floor(totalSeconds / 3600.0);
            int minutes = (int)Math.Floor((totalSeconds - wholeDegrees * 3600.0) / 60.0);
            double seconds = totalSeconds - wholeDegrees * 3600.0 - minutes * 60.0;
            // Seconds are rounded up at the requested precision and then carried: 59.95 with one
            // digit becomes 60.0, which turns into 0 seconds and one more minute, and 60 minutes
            // turn into one more degree.
            seconds = Math.Ceiling(seconds * scale) / scale;
            if (seconds >= 60.0)
            {
                seconds = 0.0;
                minutes++;
            }
            if (minutes >= 60)
            {
                minutes = 0;
                wholeDegrees++;
            }
            sb.Append(wholeDegrees.ToString(CultureInfo.InvariantCulture));
            sb.Append("°");
            sb.Append(minutes.ToString("D02", CultureInfo.InvariantCulture));
            sb.Append("′");
            sb.Append(PadNumber(seconds, 2, fractionDigits));
            sb.Append('″');
            // Exactly zero gets no letter; positive values take index 0 (N or E) and negative ones
            // index 1. With 0 digits, 35.5 prints as 35°30′00″N.
            if (wrapped != 0.0)
            {
                sb.Append(hemispheres[(wrapped < 0.0) ? 1 : 0]);
            }
        }

        public static string ToStringHDMS(this Point coordinate, int fractionDigits)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Latitude comes first with N/S, then longitude with E/W, separated by one space; both
            // go through the same ±180 wrap.
            DegreesToStringHDMS(stringBuilder, "NS", coordinate.Y, fractionDigits);
            stringBuilder.Append(' ');
            DegreesToStringHDMS(stringBuilder, "EW", coordinate.X, fractionDigits);
            return stringBuilder.ToString();
        }

        #endregion

        /// <summary>２点間の距離を計算する</summary>
        /// <param name="p1">１番目の点</param>
        /// <param name="p2">２番目の点</param>
        /// <returns>距離</returns>
        public static double DistanceOf(this Point p1, Point p2)
        {
            // Flat distance in the input's own units, with no allowance for the earth's curvature.
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>単純多角形に点が含まれているかどうか</summary>
        /// <param name="polygon">単純多角形</param>
        /// <param name="p">このポイントが含まれているか</param>
        /// <example>ちゃんと考えると偶奇性規則を使って判定することになるが、もっと簡潔に求められる
        /// </example>
        public static bool IncludesPoint(this List<Point> polygon, Point p)
        {
            // An empty list throws at polygon[0]. The bounding rectangle is a cheap reject before
            // the crossing test.
            int j = polygon.Count;
            Rect r = new Rect(polygon[0], polygon[0]);
            for (int i = 1; i < j; i++)
            {
                r.Union(polygon[i]);
            }
            if (!r.Contains(p))
                return false;

            bool result = false;
            int k = 0;
            int m = j - 1;
            while (k < j)
            {
                // Ray casting: the edge from m to k flips the result when it straddles p.Y and p
                // lies left of where the edge crosses that height. Straddling guarantees the two Y
                // values differ, so the division never divides by zero. An odd number of crossings
                // means inside.
                if (((polygon[k].Y > p.Y) != (polygon[m].Y > p.Y)) && (p.X < (((polygon[m].X - polygon[k].X) * (p.Y - polygon[k].Y)) / (polygon[m].Y - polygon[k].Y)) + polygon[k].X))
                {
                    result = !result;
                }
                m = k;
                k++;
            }
            return result;
        }
    }
}
