/*
 * Exposes one area of a DTM document stored in a TypedStream. The AreaRecord gives the area's grid
 * position, file offset, timestamp and Z range, while DocumentSettings gives its width and where
 * each element's payload starts. GetContent, SetContent and the XY accessors compute an absolute
 * file position and read or write straight through the stream, with no caching. That position is
 * Record.Offset plus the element's payload offset plus the element header size. ToWriteableBitmap
 * loads each area into a MatrixBuffer and reduces it to one colour tile of a combined overview
 * bitmap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using FenneMex.U;
using FenneMex.Ui;

namespace FenneMex.DtmEx
{
    public class Area : PropertyChangedNotifier
    {
        #region CONSTANTS
        internal const int ATTRIBUTES_SIZE_EXTERNAL =  16 + 16; // HEADER + Size
        #endregion

        internal readonly TypedStream File;
        internal readonly DocumentSettings Settings;
        internal AreaRecord Record;

        private bool _IsDirty;
        public bool IsDirty
        {
            get { return _IsDirty; }
            private set { SetPropertyAndNotifyIfNeeded(ref _IsDirty, value); }
        }
        public bool IsDeleted { get; internal set; }

        public int Width { get; private set; }

        public System.Drawing.Point PositionGrid => Record.PositionGrid;

        /// <summary>
        /// The bounds form a square in grid units, Width cells on each side, starting at the
        /// record's grid position.
        /// </summary>
        public Int32Rect BoundsGrid => new Int32Rect(Record.PositionXgrid, Record.PositionYgrid, Width, Width);

        public long TimestampUnix => Record.TimestampUnix;

        public float ZMax => Record.ZMax;

        public float ZMin => Record.ZMin;

        public Rect LocalBounds
        {
            get
            {
                // Points sit at cell centres, hence the + 0.5. With Grid 2.0, PositionXgrid 64 and
                // Width 64, the rectangle starts at x = 129 and spans 128.
                double grid = Settings.Grid;
                double side = Width * grid;
                return new Rect(
                    new Point((Record.PositionXgrid + 0.5) * grid, (Record.PositionYgrid + 0.5) * grid),
                    new Size(side, side)
                );
            }
        }

        public void GetContent<T>(SectionName section, T[] buffer, int offset, int length) where T : unmanaged
        {
            // The dictionary indexer throws KeyNotFoundException for a section that is not among
            // the document's AreaElements.
            int payloadOffset = Settings.AreaPayloadOffset[section];
            // Section.HEADER_SIZE skips the element's own header to reach its first value.
            long start = Record.Offset + payloadOffset + Section.HEADER_SIZE;
            File.ReadArray(start, buffer, offset, length);
        }

        public void SetContent<T>(SectionName section, T[] buffer, int offset, int length) where T : unmanaged
        {
            int payloadOffset = Settings.AreaPayloadOffset[section];
            long start = Record.Offset + payloadOffset + Section.HEADER_SIZE;
            File.WriteArray(start, buffer, offset, length);
        }

        public T GetContentXY<T>(SectionName section, int x, int y) where T : unmanaged
        {
            // The payload is indexed row by row. With Width 64 and 8-byte elements, x 3 and y 2
            // lie (2 * 64 + 3) * 8 = 1048 bytes into the payload. The element size comes from the
            // section name, not from T.
            long offset = Record.Offset +                 // To the start of this Area in the file
                Settings.AreaPayloadOffset[section] + Section.HEADER_SIZE +   // To the payload of specified content
                (y * Width + x) * section.GetElementSize(); // ... at the specified x y position.
            return File.Read<T>(offset);
        }
        public void SetContentXY<T>(SectionName section, int x, int y, T t) where T: unmanaged
        {
            long offset = Record.Offset +                 // To the start of this Area in the file
                Settings.AreaPayloadOffset[section] + Section.HEADER_SIZE + // To the payload of specified content
                (y * Width + x) * section.GetElementSize(); // ... at the specified x y position.
            File.Write(offset, t);
        }

        public void ReadArray<T>(int offsetInArea, T[] buffer, int offset, int n) where T : unmanaged
        {
            long pos = this.Record.Offset - Section.HEADER_SIZE + offsetInArea;
            File.ReadArray(pos, buffer, offset, n);
        }

        internal Area(Document doc, AreaRecord areaRecord)
        {
            // The area shares the document's stream and settings; its width is the settings'
            // AreaSize.
            File = doc._File;
            Settings = doc.Settings;
            Record = areaRecord;
            Width = doc.Settings.AreaSize;
        }
        internal Area(TypedStream file, DocumentSettings settings, AreaRecord areaRecord)
        {
            File = file;
            Settings = settings;
            Record = areaRecord;
            Width = Settings.AreaSize;
        }

        public static WriteableBitmap ToWriteableBitmap(ref byte[] pixbuf, MatrixBuffer mb, IEnumerable<Area> areas, int overview_size, Dtm.ColorTable colors)
        {
            // Returns null when there are no areas; otherwise width and jump come from the first
            // area and are used for all areas.
            Area first = areas.FirstOrDefault();
            if (first == null) return null;

            int area_width = first.Width;
            // Each output pixel averages a jump × jump block, so an area width of 64 and
            // overview_size 16 give 4 × 4 blocks.
            int jump = area_width / overview_size;

            System.Windows.Int32Rect union = areas.Select(x => x.BoundsGrid).Union();      // Union of all Areas
            // The size is counted in tiles of overview_size pixels: a union 192 cells wide with
            // width 64 gives 3 tiles, or 48 pixels at size 16.
            int outw = overview_size * (union.Width / area_width);
            int outh = overview_size * (union.Height / area_width);
            WriteableBitmap bitmap = new WriteableBitmap(outw, outh, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            // pixbuf holds a single tile at 4 bytes per pixel. It is passed by ref so the caller
            // can reuse it, and it is reallocated only when too small.
            int bitmap_size = (overview_size * overview_size * 4);
            if (pixbuf == null || pixbuf.Length < bitmap_size)
            {
                pixbuf = new byte[bitmap_size];
            }
            else // Cleans the buffer if it is going to be reused by explicitly making it zero in all pixels
            {
                for (int i = 0; i < bitmap_size; i++)
                    pixbuf[i] = 0;
            }


            foreach (Area area in areas)
            {
                // mb now holds the LAVd values of the current area.
                mb.Load(area);

                for (int i = 0; i < overview_size; i++)
                {
                    int aI = i * jump;
                    for (int j = 0; j < overview_size; j++)
                    {
                        int aJ = j * jump;

                        double sum = 0;
                        int count = 0;
                        for (int aa = 0; aa < jump; aa++)
                        {
                            for (int bb = 0; bb < jump; bb++)
                            {
                                // The Point is (column, row); NaN points are left out of the
                                // average.
                                double v = mb[new System.Drawing.Point(bb + aJ, aa + aI)];
                                if (!double.IsNaN(v))
                                {
                                    sum += v;
                                    count++;
                                }
                            }
                        }
                        // Tile rows are written bottom-up, so area row 0 lands in the last pixel
                        // row of the tile.
                        int pix_index = 4 * ((overview_size - i - 1) * overview_size + j);
                        // A block holding only NaN becomes a fully transparent pixel.
                        if (count > 0)
                        {
                            var avg = colors.ColorOfZ(sum / count);
                            // Bytes are written in Bgra32 order: blue, green, red, alpha.
                            pixbuf[pix_index + 0] = avg.B;
                            pixbuf[pix_index + 1] = avg.G;
                            pixbuf[pix_index + 2] = avg.R;
                            pixbuf[pix_index + 3] = avg.A;
                        }
                        else
                        {
                            pixbuf[pix_index + 0] = 0;
                            pixbuf[pix_index + 1] = 0;
                            pixbuf[pix_index + 2] = 0;
                            pixbuf[pix_index + 3] = 0;
                        }
                    }
                }
                // Tiles are placed by grid offset from the union corner, with y flipped. For
                // union.Y 0, PositionYgrid 64 and width 64, y is 1 and the tile's top is outh - 2
                // * overview_size.
                int x = (area.Record.PositionXgrid - union.X) / area_width;
                int y = (area.Record.PositionYgrid - union.Y) / area_width;
                System.Windows.Int32Rect recta = new Int32Rect(overview_size * x, outh - overview_size * y - overview_size, overview_size, overview_size);
                bitmap.WritePixels(recta, pixbuf, overview_size * 4, 0);
            }
            return bitmap;
        }
    }
}
