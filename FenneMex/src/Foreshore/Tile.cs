/*
 * Holds one 250 by 250 square of depths as Int16 values in hundredths of a metre, with 32767
 * marking no data. Load reads a whole file as 5-byte records whose first two bytes hold a depth,
 * and derives the tile's offset from the file name. The indexer is the range-checked way to read
 * and write single depths, and it sets IsDirty when a value changes. ToDrawingBitmap colors each
 * known depth through a ColorTable.
 */
using FenneMex.Dtm;
using FenneMex.U;
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using static System.FormattableString;
using Point = System.Drawing.Point;
using FileInfo = System.IO.FileInfo;

namespace FenneMex.Foreshore
{
    public class Tile
    {
        public const Int32 WIDTH = 250;

        public const Int32 METERS_TO_DEPTH = 100;

        public const Double DEPTH_TO_METERS = 0.01;

        /// <summary>
        /// The depth of a pixel that has none (Int16.MaxValue).
        /// </summary>
        public const Int16 UNKNOWN_DEPTH = 32767;

        private DateTime _LastWriteTimeUtc = DateTime.MinValue;
        private Int64 _LastWriteTimeUnix;
        public Point Offset;
        public readonly Int16[] Depth;

        /// <summary>
        /// Needs at least 312,497 bytes so that the last record's two bytes exist; a shorter array
        /// makes BitConverter throw. The other three bytes of each record are ignored.
        /// </summary>
        internal Tile(DateTime lastWriteTimeUtc, Byte[] data, Point offset)
        {
            LastWriteTimeUtc = lastWriteTimeUtc;
            Offset = offset;
            Depth = new Int16[WIDTH * WIDTH];
            for (Int32 i = 0; i < Depth.Length; ++i)
                Depth[i] = BitConverter.ToInt16(data, i * 5);
        }

        internal Tile(DateTime lastWriteTimeUtc, Point offset)
        {
            LastWriteTimeUtc = lastWriteTimeUtc;
            Offset = offset;
            Depth = new Int16[WIDTH * WIDTH];
            for (Int32 i = 0; i < Depth.Length; ++i)
                Depth[i] = UNKNOWN_DEPTH;
        }

        /// <summary>
        /// Expects a name such as p12xm34: a sign letter, digits, x, a sign letter, digits, where p
        /// means positive and any other letter negative, giving (12, -34). A name without x makes
        /// Substring throw.
        /// </summary>
        internal static Point FilenameToOffset(String filepath)
        {
            String f = Path.GetFileNameWithoutExtension(filepath).ToLowerInvariant();
            Int32 idx = f.IndexOf('x');
            Int32 x = f.Substring(1, idx - 1).ParseInt();
            Int32 x_sign = f[0] == 'p' ? +1 : -1;
            Int32 y = f.Substring(idx + 2).ParseInt();
            Int32 y_sign = f[idx + 1] == 'p' ? +1 : -1;
            return new Point(x_sign * x, y_sign * y);
        }

        public DateTime LastWriteTimeUtc
        {
            // Keeps the Unix-seconds copy in step; DateTimeOffset treats a value of unspecified
            // kind as local time.
            private set
            {
                _LastWriteTimeUnix = new DateTimeOffset(value).ToUnixTimeSeconds();
                _LastWriteTimeUtc = value;
            }
            get
            {
                return _LastWriteTimeUtc;
            }
        }

        public Int64 LastWriteTimeUnix
        {
            // Holds whole seconds only, so a time set here has no fractional part.
            set
            {
                LastWriteTimeUtc = DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
                _LastWriteTimeUnix = value;
            }
            get
            {
                return _LastWriteTimeUnix;
            }
        }

        /// <summary>
        /// Only the indexer setter raises this flag, and nothing here clears it.
        /// </summary>
        public Boolean IsDirty
        {
            get;
            private set;
        }

        public static Tile Load(String filepath)
        {
            var fi = new FileInfo(filepath);
            var ba = File.ReadAllBytes(filepath);
            var offs = FilenameToOffset(filepath);
            return new Tile(fi.LastWriteTimeUtc, ba, offs);
        }

        /// <summary>
        /// Depth is stored row by row, y*WIDTH+x, the order ToDrawingBitmap uses.
        /// </summary>
        public Int16 this[Int32 y, Int32 x]
        {
            get
            {
                if (y < 0 || y >= WIDTH)
                    throw new ArgumentOutOfRangeException(nameof(y), y, Invariant($"Argument {nameof(y)} value {y} is out of the range [0 ... {WIDTH})"));
                if (x < 0 || x >= WIDTH)
                    throw new ArgumentOutOfRangeException(nameof(x), x, Invariant($"Argument {nameof(x)} value {x} is out of the range [0 ... {WIDTH})"));
                return Depth[y * WIDTH + x];
            }
            set
            {
                if (y < 0 || y >= WIDTH)
                    throw new ArgumentOutOfRangeException(nameof(y), y, Invariant($"Argument {nameof(y)} value {y} is out of the range [0 ... {WIDTH})"));
                if (x < 0 || x >= WIDTH)
                    throw new ArgumentOutOfRangeException(nameof(x), x, Invariant($"Argument {nameof(x)} value {x} is out of the range [0 ... {WIDTH})"));
                Int32 i = y * WIDTH + x;
                // Writing an equal value leaves IsDirty unchanged.
                if (Depth[i] == value)
                    return;
                Depth[i] = value;
                IsDirty = true;
            }
        }

        public Bitmap ToDrawingBitmap(ColorTable colorTable)
        {
            // Pixels with no depth are skipped and keep the new bitmap's initial transparent
            // color. On any failure the bitmap is disposed before rethrowing, so the caller owns
            // it only on success.
            var bmp = new Bitmap(WIDTH, WIDTH);
            try
            {
                for (Int32 y = 0; y < WIDTH; ++y)
                    for (Int32 x = 0; x < WIDTH; ++x)
                    {
                        // Reads row-major as y*WIDTH+x, like the indexer; pixel (x, y) takes
                        // Depth[y*250+x].
                        Int32 i = y * WIDTH + x;
                        Int16 w = Depth[i];
                        if (w == Int16.MaxValue)
                            continue;
                        // A depth of -250 gives z of -2.5 metres for the color lookup.
                        var z = w * DEPTH_TO_METERS;
                        var c = colorTable.ColorOfZ(z);
                        bmp.SetPixel(x, y, c);
                    }
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
            return bmp;
        }

        /// <summary>
        /// NaN gives UNKNOWN_DEPTH; other values are scaled by 100, clamped to the Int16 range and
        /// truncated, so 1.239 m gives 123. Values of 327.67 m or more clamp to 32767, the same
        /// value as UNKNOWN_DEPTH.
        /// </summary>
        public static Int16 MetersToDepth(Double meters)
        {
            if (Double.IsNaN(meters))
                return UNKNOWN_DEPTH;
            return (Int16)Math.Min(32767, Math.Max(-32768, meters * METERS_TO_DEPTH));
        }

        /// <summary>
        /// Adds the tile offset to the origin without scaling and always uses a 25 by 25 size.
        /// </summary>
        public static Rect GetTileRectangle(System.Windows.Point origin, Point tileOffset)
        {
            return new Rect(origin.X + tileOffset.X, origin.Y + tileOffset.Y, 25, 25);
        }
    }
}
