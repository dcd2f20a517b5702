/*
 * Holds one square tile of a gridded height model: parallel per-cell lists for point count,
 * height, standard deviation, minimum and maximum, stored row by row with Width cells per side,
 * plus the tile's origin in grid cells and the cell size Grid. A tile is either decoded from a
 * section tree or created empty with every height NaN. Callers then read and write cells through
 * the indexers, SetByIndex and Points. ToWriteableBitmap shrinks several tiles into one bitmap,
 * coloring each averaged height through a ColorTable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using FenneMex.Ui;

namespace FenneMex.Dtm
{
    [DebuggerDisplay("Area X:{Xgrid} Y:{Ygrid} W:{Width}")]
    public class Area
    {
        /// <summary>
        /// 3D Grid width
        /// </summary>
        public readonly double Grid;

        /// <summary>
        /// Number of nearby points
        /// </summary>
        public List<int> NUM { get; set; }

        /// <summary>
        /// Estimated height value
        /// </summary>
        public List<double> VAL { get; set; }

        /// <summary>
        /// Standard deviation
        /// </summary>
        public List<double> SDV { get; set; }

        /// <summary>
        /// Minimum height value
        /// </summary>
        public List<double> MIN { get; set; }

        /// <summary>
        /// Maximum height value
        /// </summary>
        public List<double> MAX { get; set; }

        /// <summary>
        /// Metadata
        /// </summary>
        public AreaInfo Info { get; private set; }

        /// <summary>
        /// Area grid width
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// X grid index
        /// </summary>
        public int Xgrid { get; private set; }

        /// <summary>
        /// Y grid index
        /// </summary>
        public int Ygrid { get; private set; }

        /// <summary>
        /// Returns local bounds in DTM WCS units
        /// </summary>
        public Rect LocalBounds
        {
            get
            {
                // The origin sits half a cell past the grid origin, at the centre of the first
                // cell: Xgrid 10 with Grid 2.0 gives X 21.0. The size is Width * Grid on both axes
                // because the tile is square.
                var location = new System.Windows.Point((Xgrid + 0.5) * Grid, (Ygrid + 0.5) * Grid);
                var size = new System.Windows.Size(Width * Grid, Width * Grid);
                return new Rect(location, size);
            }
        }

        /// <summary>
        /// Returns local grid bounds
        /// </summary>
        public System.Windows.Int32Rect BoundsGrid
        {
            get
            {
                // Same square in cell units with no half-cell offset; ToWriteableBitmap joins
                // these rectangles to size its image.
                return new System.Windows.Int32Rect(Xgrid, Ygrid, Width, Width);
            }
        }

        /// <summary>
        /// Returns an index of a position x,y
        /// </summary>
        public int IndexOf(int x, int y)
        {
            // Row-major: with Width 4, x 1 and y 2 give 9. Nothing is bounds-checked here, so x
            // and y must already lie in [0, Width).
            return y * Width + x;
        }

        /// <summary>
        /// Enumerates all points in grid
        /// </summary>
        public IEnumerable<Point> Points
        {
            get
            {
                // A single counter follows the same row-major order as IndexOf. NaN cells still
                // advance it but are not yielded, and the points carry global grid coordinates
                // (Xgrid + column, Ygrid + row).
                var index = 0;
                for (var i_y = 0;i_y < Width;i_y++)
                {
                    for (var i_x = 0; i_x < Width; i_x++)
                    {
                        var val = VAL[index++];
                        if (!double.IsNaN(val))
                        {
                            yield return new Point(Xgrid + i_x, Ygrid + i_y, val);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The values of one grid cell, as SetByIndex writes them into the lists.
        /// </summary>
        public struct DepthPoint
        {
            public int num;
            public double val;
            public double sdv;
            public double min;
            public double max;
        }

        /// <summary>
        /// Updates points with a given index to target
        /// </summary>
        /// <param name="index"></param>
        /// <param name="pt"></param>
        public void SetByIndex(int index, DepthPoint pt)
        {
            // Only VAL is checked, so the other lists are assumed to be at least as long as VAL.
            if (index < 0 || index >= VAL.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // Any list that is null is skipped and its field in pt is dropped. A decoded tile can
            // lack any of these sections, and a newly built tile never creates MIN or MAX.
            if(NUM != null)
            {
                NUM[index] = pt.num;
            }
            VAL[index] = pt.val;
            if(SDV != null)
            {
                SDV[index] = pt.sdv;
            }
            if(MIN != null)
            {
                MIN[index] = pt.min;
            }
            if(MAX != null)
            {
                MAX[index] = pt.max;
            }
        }

        /// <summary>
        /// Decode an area from a section tree
        /// </summary>
        internal Area(Section aera, AreaInfo info, int width, double grid)
        {
            Section rtta = null;
            // Children are matched by header name. Unknown names are ignored, and a repeated name
            // replaces the list read earlier.
            foreach (var it in aera.Children)
            {
                switch (it.Header.Name)
                {
                    case Document.SECTIONNAME_rtta:
                        rtta = it;
                        break;
                    case Document.SECTIONNAME_MUNi:
                        NUM = it.Int32s;
                        break;
                    case Document.SECTIONNAME_LAVd:
                        VAL = it.Floats;
                        break;
                    case Document.SECTIONNAME_VDSd:
                        SDV = it.Floats;
                        break;
                    case Document.SECTIONNAME_NIMd:
                        MIN = it.Floats;
                        break;
                    case Document.SECTIONNAME_XAMd:
                        MAX = it.Floats;
                        break;
                }
            }
            Info = info;
            Width = width;
            // The grid origin is the first integer of the lclb and wrlb children under rtta, so
            // rtta must be present. Width is not checked against the lengths of the lists.
            Xgrid = rtta.ChildByName(Document.SECTIONNAME_lclb).Int32s[0];
            Ygrid = rtta.ChildByName(Document.SECTIONNAME_wrlb).Int32s[0];
            Grid = grid;
        }

        /// <summary>
        /// Capacity is set first so that adding n items does not regrow the list. n of 0 gives an
        /// empty list, and a negative n makes Enumerable.Repeat throw.
        /// </summary>
        private static List<T> CreateInitializedList<T>(int n, T initialValue = default)
        {
            var list = new List<T>();
            if (n > list.Capacity)
            {
                list.Capacity = n;
            }

            list.AddRange(Enumerable.Repeat(initialValue, n));

            return list;
        }

        /// <summary>
        /// Construct a new Area
        /// </summary>
        internal Area(System.Drawing.Point gridLocation, uint timestampUnix, int width, double grid)
        {
            Info = new AreaInfo
            {
                Xgrid = gridLocation.X,
                Ygrid = gridLocation.Y,
                Area = 0,
                Unknown1 = 0,
                TimestampUnix = timestampUnix,
                Unknown3 = 0,
                ZMax = 0,
                ZMin = 0
            };

            Width = width;
            Xgrid = gridLocation.X;
            Ygrid = gridLocation.Y;
            Grid = grid;
            // Example: width 256 gives 65536 cells. Heights and deviations start as NaN, meaning
            // no data, so Points skips those cells and the bitmap leaves them transparent. Counts
            // start at 0, and MIN and MAX stay null.
            int totalLength = width * width;
            VAL = CreateInitializedList(totalLength, DTM_NaN);
            SDV = CreateInitializedList(totalLength, DTM_NaN);
            NUM = CreateInitializedList(totalLength, 0);
        }

        /// <summary>
        /// NaN marks an empty cell; test for it with double.IsNaN, since NaN never compares equal
        /// to itself.
        /// </summary>
        public static readonly double DTM_NaN = double.NaN;

        /// <summary>
        /// Arguments come in (y, x) order, the reverse of IndexOf(x, y), and both are range-checked
        /// before VAL is read.
        /// </summary>
        public double this[int y, int x]
        {
            get
            {
                if (0 > y || y >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(y), y, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                if (0 > x || x >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(x), x, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                return VAL[IndexOf(x, y)];
            }
        }

        public double this[System.Drawing.Point point]
        {
            get
            {

                if (0 > point.Y || point.Y >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(point.Y), point.Y, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                if (0 > point.X || point.X >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(point.X), point.X, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                return VAL[IndexOf(point.X, point.Y)];
            }
            // The setter writes only VAL; counts, deviations and extremes keep their old values.
            set
            {

                if (0 > point.Y || point.Y >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(point.Y), point.Y, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                if (0 > point.X || point.X >= Width)
                {
                    throw new ArgumentOutOfRangeException(nameof(point.X), point.X, FormattableString.Invariant($"Expected range [0 ... {Width})"));
                }

                VAL[IndexOf(point.X, point.Y)] = value;
            }
        }

        /// <summary>
        /// Returns null for no areas. Every area is assumed to have the same Width as the first.
        /// pixbuf is passed by ref so the caller can reuse it across calls; it is replaced only
        /// when it is shorter than one overview_size square of BGRA bytes.
        /// </summary>
        public static WriteableBitmap ToWriteableBitmap(ref byte[] pixbuf, IEnumerable<Area> areas, int overview_size, ColorTable colors)
        {
            var a0 = areas.FirstOrDefault();
            if (a0 == null)
            {
                return null;
            }

            var a0_width = a0.Width;

            // Each output pixel averages a grid1 by grid1 block of cells. Width 256 and
            // overview_size 64 give grid1 4. Integer division drops leftover cells, and an
            // overview_size larger than Width gives grid1 0, so every pixel stays transparent.
            var grid1 = a0_width / overview_size;
            var loc_all = areas.Select(x => x.BoundsGrid).Union();
            // The joined bounds span so many tiles per axis, and each tile gets overview_size
            // pixels. A union 768 cells wide made of 256-cell tiles gives 3 tiles, so 192 pixels
            // at overview_size 64.
            var image_w = overview_size * (loc_all.Width / a0_width);
            var image_h = overview_size * (loc_all.Height / a0_width);
            var dest = new System.Windows.Media.Imaging.WriteableBitmap(image_w, image_h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);

            //clean pixel buffer
            var buffer_size = overview_size * overview_size * 4;
            if (pixbuf == null || pixbuf.Length < buffer_size)
            {
                pixbuf = new byte[buffer_size];
            }

            // Zero bytes are fully transparent black in Bgra32.
            for (var i = 0; i < buffer_size; i++)
            {
                pixbuf[i] = 0;
            }

            foreach (var area in areas)
            {
                for (int j = 0; j < overview_size; j++)
                {
                    var j1 = j * grid1;
                    for (int i = 0; i < overview_size; i++)
                    {
                        var i1 = i * grid1;
                        var z = 0.0;
                        var n_updates = 0;
                        for (int r = 0; r < grid1; r++)
                        {
                            for (var k = 0; k < grid1; k++)
                            {
                                var row = j1 + r;
                                var col = i1 + k;
                                var c = area.IndexOf(col, row);
                                var d = area.VAL[c];
                                // Empty cells are left out of the average; a block of only empty
                                // cells becomes a transparent pixel.
                                if (double.IsNaN(d)) continue;
                                z += d;
                                n_updates++;
                            }
                        }

                        // Grid rows grow upward but bitmap rows grow downward, so row j goes to
                        // row overview_size - j - 1. With overview_size 64, j 0 and i 5 land at
                        // byte 4 * (63 * 64 + 5). The bytes are written B, G, R, A to match
                        // Bgra32.
                        var px = 4 * ((overview_size - j - 1) * overview_size + i);
                        if (n_updates > 0)
                        {
                            var z_avg = z / n_updates;
                            var rgb = colors.ColorOfZ(z_avg);
                            pixbuf[px] = rgb.B;
                            pixbuf[px + 1] = rgb.G;
                            pixbuf[px + 2] = rgb.R;
                            pixbuf[px + 3] = rgb.A; //could be transparent
                        }
                        else
                        {
                            pixbuf[px] = 0;
                            pixbuf[px + 1] = 0;
                            pixbuf[px + 2] = 0;
                            pixbuf[px + 3] = 0;
                        }
                    }
                }

                // Tile offsets inside the joined bounds, in whole tiles. The vertical offset is
                // flipped so that a larger Ygrid lands higher in the image, with its top edge at
                // image_h - overview_size * (pj + 1).
                var pi = (area.Xgrid - loc_all.X) / a0_width;
                var pj = (area.Ygrid - loc_all.Y) / a0_width;
                var target_area = new Int32Rect(overview_size * pi, image_h - overview_size * pj - overview_size, overview_size, overview_size);
                // WritePixels copies the buffer into the bitmap, so pixbuf can be overwritten for
                // the next area. The stride is one row of overview_size BGRA pixels.
                dest.WritePixels(target_area, pixbuf, (overview_size * 4), 0);
            }
            return dest;
        }
    }
}
