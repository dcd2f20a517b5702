/*
 * Locates a single-colour triangular arrow in a bitmap and returns its centre. FindArrow scans
 * each row for runs of one colour whose length fits the size limits. CheckTriangle then measures,
 * column by column from the run's left end, how far that colour extends up and down through the
 * run's row. The extent must start within the limits and may never grow or move outward. A
 * candidate replaces the best one only if it is at least as tall and as long, and (-1, -1) means
 * nothing passed.
 */
using System;
using System.Drawing;

namespace FenneMex.TeledynePDS
{
    public static class ScreenshotProcessor
    {
        /// <summary>
        /// Length excludes EndX, as runs end at the first pixel of a different colour. Height is
        /// MaxY minus MinY.
        /// </summary>
        private class TriangleStats
        {
            public readonly int StartX;
            public readonly int EndX;
            public readonly int MaxY;
            public readonly int MinY;
            public int Length => this.EndX - this.StartX;
            public int Height => this.MaxY - this.MinY;

            public TriangleStats(int start_x, int end_x, int min_y, int max_y)
            {
                this.StartX = start_x;
                this.EndX = end_x;
                this.MaxY = max_y;
                this.MinY = min_y;
            }
        }

        private const int TRIANGLE_MIN_LENGTH = 12;
        private const int TRIANGLE_MAX_LENGTH = 20;
        private const int TRIANGLE_MIN_HEIGHT = 12;
        private const int TRIANGLE_MAX_HEIGHT = 20;

        /// <summary>
        /// Walks from y in steps of inc while pixels equal pix and returns the last matching y. The
        /// start pixel is not tested, and y itself is returned when its neighbour already differs.
        /// </summary>
        private static int ScanVertical(Bitmap bitmap, Color pix, int x, int y, int inc)
        {
            int height = bitmap.Height;
            int lastY = y;
            for (int y0 = y + inc; 0 <= y0 && y0 < height; y0 += inc)
            {
                if (bitmap.GetPixel(x, y0) != pix) break;
                lastY = y0;
            }
            return lastY;
        }

        private static TriangleStats CheckTriangle(Bitmap bitmap, Color pix, int y, int start_x, int end_x)
        {
            int max_y = ScanVertical(bitmap, pix, start_x, y, 1);
            int min_y = ScanVertical(bitmap, pix, start_x, y, -1);
            // The count includes both ends. For example, MinY 100 and MaxY 114 give 15, which is
            // within 12..20.
            int length = max_y - min_y + 1;
            if (length < TRIANGLE_MIN_LENGTH || length > TRIANGLE_MAX_LENGTH) return null;

            int max_y0 = max_y;
            int min_y0 = min_y;
            int old_size = length;
            int same_size_count = 0;
            for (int x = start_x + 1; x < end_x; ++x)
            {
                int min_y1 = ScanVertical(bitmap, pix, x, y, -1);
                // A column is rejected if its top rises above, or its bottom drops below, the
                // previous column's.
                if (min_y1 < min_y0) return null;
                int max_y1 = ScanVertical(bitmap, pix, x, y, 1);
                if (max_y1 > max_y0) return null;
                int new_size = max_y1 - min_y1;
                if (new_size == old_size) ++same_size_count;
                if (new_size > old_size) return null;
                old_size = new_size;
                max_y0 = max_y1;
                min_y0 = min_y1;
            }

            // check tilt
            int top_shrink = min_y0 - min_y;
            int bottom_shrink = max_y - max_y0;
            if (Math.Abs(top_shrink - bottom_shrink) > 1) return null;

            // too many steady size numbers
            if (3 * same_size_count > end_x - start_x) return null;

            return new TriangleStats(start_x, end_x, min_y, max_y);
        }

        /// <summary>
        /// Finds an arrow feature, which has to be an isosceles triangle of a single color.
        /// </summary>
        public static Point FindArrow(Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            TriangleStats best = null;
            // The first and last rows are skipped. A run is only tested when the colour changes,
            // so runs touching the right edge are never checked.
            for (int y = 1; y + 1 < height; ++y)
            {
                var last = bitmap.GetPixel(0, y);
                var start = 0;
                for (int x = 1; x < width; ++x)
                {
                    var curr = bitmap.GetPixel(x, y);
                    if (curr == last) continue;
                    int length = x - start;
                    if (length >= TRIANGLE_MIN_LENGTH && length <= TRIANGLE_MAX_LENGTH)
                    {
                        var stats = CheckTriangle(bitmap, last, y, start, x);
                        if (stats != null)
                        {
                            // Since && binds tighter than ||, a candidate needs both dimensions at
                            // least equal to the best's. On ties the later candidate wins.
                            if (best == null || stats.Height >= best.Height && stats.Length >= best.Length) best = stats;
                        }
                    }
                    start = x;
                    last = curr;
                }
            }
            if (best == null) return new Point(-1, -1);
            return new Point((best.StartX + best.EndX) / 2, (best.MinY + best.MaxY) / 2);
        }
    }
}
