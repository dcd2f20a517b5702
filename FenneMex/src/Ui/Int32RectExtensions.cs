/*
 * Extension helpers for Int32Rect: the bounding rectangle of two or of many rectangles, and a
 * point-in-rectangle test whose right and bottom edges are exclusive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

namespace FenneMex.Ui
{
    public static class Int32RectExtensions
    {
        public static Int32Rect Union(this Int32Rect a, Int32Rect b)
        {
            int left = Math.Min(a.X, b.X);
            int right = Math.Max(a.X + a.Width, b.X + b.Width);
            int top = Math.Min(a.Y, b.Y);
            int bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
            // For example, (0,0,10,10) and (5,5,10,10) give (0,0,15,15). A zero-sized rectangle
            // still pulls its X and Y into the result.
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        public static Int32Rect Union(this IEnumerable<Int32Rect> rects)
        {
            int rectCount = 0;
            Int32Rect aggregate = Int32Rect.Empty;
            foreach (var rect in rects)
            {
                // The first rectangle is taken as is, so the starting Empty value never drags the
                // origin into the union. An empty sequence returns Int32Rect.Empty.
                aggregate = rectCount == 0 ? rect : aggregate.Union(rect);
                ++rectCount;
            }
            return aggregate;
        }

        public static bool Contains(this Int32Rect self, System.Drawing.Point point)
        {
            // For rectangle (10,10,5,5), x = 14 is inside and x = 15 is outside.
            if (point.X < self.X || point.X >= self.X + self.Width) return false;
            if (point.Y < self.Y || point.Y >= self.Y + self.Height) return false;
            return true;
        }
    }
}
