using System;
using System.Windows;

namespace FenneMex.Mathematics
{
    public static class Geometry
    {
        static double         sqr(double d) { return d * d; }
        static bool           near_zero(double d) { return Math.Abs(d) < 1e-10; }

        public static Point?  PointLineIntersect(Point p1, Point p2, Point p)
        {
            // Coordinates are shifted to the centroid before the arithmetic to limit precision
            // loss with large values such as projected map coordinates.
            double cx = (p1.X + p2.X + p.X) / 3.0;
            double cy = (p1.Y + p2.Y + p.Y) / 3.0;

            double p1x = p1.X - cx;
            double p1y = p1.Y - cy;
            double p2x = p2.X - cx;
            double p2y = p2.Y - cy;
            double px = p.X - cx;
            double py = p.Y - cy;

            // d is the projection parameter along p1-p2: 0 at p1, 1 at p2. Identical p1 and p2
            // divide by zero, giving NaN, so the method returns null.
            double d = ((px - p1x) * (p2x - p1x) + (py - p1y) * (p2y - p1y)) / (sqr(p1.X - p2.X) + sqr(p1.Y - p2.Y));

            double cpx = p1x + d * (p2x - p1x);
            double cpy = p1y + d * (p2y - p1y);

            // Only projections that fall inside the segment, ends included, are returned.
            if (d >= 0 && d <= 1)
            {
                return new Point(cpx + cx, cpy + cy);
            }
            return null;
        }

        /// <summary>
        /// http://www.geometrictools.com/Documentation/IntersectionLine2Line2.pdf
        /// 
        /// Yes, this algorithm is inefficient, there is more direct expression of this algorithm.
        /// But no, it doesn't matter; the bigger issue is in precision. We need to translate 
        /// the points so they're all within a reasonable distance of 0. See PointLineIntersect above.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        public static Point? LineIntersect(Point p1, Point p2, Point p3, Point p4)
        {
            double deno = (p4.Y - p3.Y) * (p2.X - p1.X) - (p4.X - p3.X) * (p2.Y - p1.Y);
            double numer_uc = (p4.X - p3.X) * (p1.Y - p3.Y) - (p4.Y - p3.Y) * (p1.X - p3.X);
            double numer_vc = (p2.X - p1.X) * (p1.Y - p3.Y) - (p2.Y - p1.Y) * (p1.X - p3.X);

            // The 1e-10 threshold is absolute, so very short segments may also be treated as
            // parallel.
            if (near_zero(deno))
            {
                // Parallel or colinear.
                return null;
            }

            double uc = numer_uc / deno;
            double vc = numer_vc / deno;

            // Both parameters must lie in [0,1], so only intersections inside both segments count.
            if (uc >= 0 && uc <= 1 && vc >= 0 && vc <= 1)
            {
                double rx = p1.X + uc * (p2.X - p1.X);
                double ry = p1.Y + uc * (p2.Y - p1.Y);

                return new Point(rx, ry);
            }
            return null;
        }

        public static double Distance(Point p1, Point p2) { return Math.Sqrt(sqr(p1.X - p2.X) + sqr(p1.Y - p2.Y)); }
        public static double DotProduct(Point p1, Point p2) { return p1.X * p2.X + p1.Y * p2.Y; }
    }
}
