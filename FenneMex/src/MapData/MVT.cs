/*
 * Reads and writes protobuf vector tiles, encodes their integers and tags, and maps metre
 * coordinates onto 256-pixel tiles and a 4096-unit local grid. Load peeks at the first two bytes
 * to choose zlib, gzip or raw parsing, while Store writes the tile uncompressed. The SetProperty
 * overloads keep each layer's Keys and Values tables free of repeats and append key/value index
 * pairs to a feature's Tags, the same pairing DepthPoint.Load decodes. The coordinate helpers use
 * TileSystem for the metre-to-pixel step, then split pixels by 256 and scale the remainder by 16.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using Google.Protobuf;
using FenneMex.GeoTransform;
using FenneMex.MapData.VectorTile;

namespace FenneMex.MapData
{
    public static class MVT
    {
        #region internal consts

        /// <summary>
        /// Local grid size of every layer built here; it equals 256 pixels times TILE2EXTENT.
        /// </summary>
        internal const uint EXTENT = 4096;
        internal const uint LAYER_VERSION = 2;
        /// <summary>
        /// Command integer for a single MoveTo: command id 1 in the low three bits plus a count of
        /// 1 shifted left by three, (1 &lt;&lt; 3) | 1.
        /// </summary>
        internal const uint COMMAND_MOVETO_ONE = 9;

        #endregion

        private const int TILE2EXTENT = 16; // 256*16=4096

        /// <summary>
        /// Undoes zigzag encoding: the halved value is XORed with all ones when the low bit is set,
        /// so 3 gives 1 ^ -1 = -2 and 4 gives 2.
        /// </summary>
        internal static int ZigzagToInteger(uint zigzag)
        {
            return (int)(zigzag >> 1) ^ (-((int)zigzag & 1));
        }

        /// <summary>
        /// Maps small negative numbers to small unsigned ones: i shifted left, XORed with the sign
        /// spread by the arithmetic shift, so -1 gives 1, 1 gives 2 and -2 gives 3.
        /// </summary>
        internal static uint IntegerToZigzag(int i)
        {
            return (uint)(i << 1) ^ (uint)(i >> 31);
        }

        /// <summary>
        /// Only these two byte pairs count as compressed; any other start, including other zlib
        /// header variants, is parsed as raw protobuf.
        /// </summary>
        private static bool IsCompressed(byte data0, byte data1)
        {
            return (data0 == 0x78 && data1 == 0x9C) || //ZLibデフォルト
                   (data0 == 0x1F && data1 == 0x8B);   //GZipデフォルト
        }

        /// <summary>
        /// The stream has to support seeking, because the two peeked bytes are pushed back with a
        /// relative seek before parsing.
        /// </summary>
        public static Tile Load(Stream stream)
        {
            byte data0 = (byte)stream.ReadByte();
            byte data1 = (byte)stream.ReadByte();
            stream.Seek(-2, SeekOrigin.Current);

            Tile tile;
            if (IsCompressed(data0, data1))
            {
                Stream decompressStream;
                if (data0 == 0x78)
                {
                    // ZLibヘッダーを読み飛ばしてDeflateとして展開
                    stream.Seek(2, SeekOrigin.Current);
                    decompressStream = new DeflateStream(stream, CompressionMode.Decompress);
                }
                else
                {
                    decompressStream = new GZipStream(stream, CompressionMode.Decompress);
                }
                // Disposing the decompressor also closes the caller's stream, since it was created
                // without leaveOpen.
                using (decompressStream)
                {
                    tile = Tile.Parser.ParseFrom(decompressStream);
                }
            }
            else
            {
                tile = Tile.Parser.ParseFrom(stream);
            }
            return tile;
        }

        /// <summary>
        /// Opens the file read-only and leaves compression detection to Load.
        /// </summary>
        public static Tile Load(string filepath)
        {
            using (var stream = File.OpenRead(filepath))
            {
                return Load(stream);
            }
        }

        /// <summary>
        /// Creates or truncates the file and writes the tile as plain protobuf with no compression.
        /// </summary>
        public static void Store(this Tile self, string filepath)
        {
            using (var stream = File.Open(filepath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // leaveOpen is true, so disposing the coded stream flushes it while the outer
                // using still owns and closes the file.
                using (var codedOutputStream = new global::Google.Protobuf.CodedOutputStream(stream, true))
                {
                    self.WriteTo(codedOutputStream);
                }
            }
        }

        /// <summary>MVT Feature にプロパティを追加する（同一Valueはプールする）</summary>
        public static void SetProperty(this Tile.Types.Feature feature, Tile.Types.Layer parentLayer, string propertyName, string value)
        {
            // プロパティ名インデックスを更新
            var keyIndex = parentLayer.Keys.IndexOf(propertyName);
            // Keys are reused by exact name; a new key goes at the end, so its index is the old
            // count.
            if (keyIndex < 0)
            {
                keyIndex = parentLayer.Keys.Count;
                parentLayer.Keys.Add(propertyName);
            }
            // プロパティ値インデックスを更新（初回はStringValueを使用）
            var values = parentLayer.Values;
            // Starting at Count means not found. The first string value equal to this one is
            // reused; with 3 values and no match, the new value lands at index 3. Values of other
            // kinds with the same text never match.
            var valueIndex = values.Count;
            for (var i = 0; i < values.Count; i++)
            {
                // プロパティ値が存在するなら、そのインデックスを取得、終了
                var value0 = values[i];
                if (value0.HasStringValue && value0.StringValue == value)
                {
                    valueIndex = i;
                    break;
                }
            }
            if (valueIndex >= values.Count)
            {
                values.Add(new Tile.Types.Value { StringValue = value });
            }
            // プロパティ名インデックスとプロパティ値インデックスの組を追加
            feature.Tags.Add((uint)keyIndex);
            feature.Tags.Add((uint)valueIndex);
        }

        /// <summary>MVT Feature にFloat値プロパティを追加する（同一Valueはプールする）</summary>
        public static void SetProperty(this Tile.Types.Feature feature, Tile.Types.Layer parentLayer, string propertyName, float value)
        {
            // プロパティ名インデックスを更新
            var keyIndex = parentLayer.Keys.IndexOf(propertyName);
            if (keyIndex < 0)
            {
                keyIndex = parentLayer.Keys.Count;
                parentLayer.Keys.Add(propertyName);
            }
            // プロパティ値インデックスを更新（初回はFloatValueを使用）
            var values = parentLayer.Values;
            // Besides float values, the search accepts a double equal to the float after widening,
            // so a stored double 1.5 is reused for 1.5f. NaN never compares equal, so each NaN
            // depth appends another value entry.
            var valueIndex = values.Count;
            for (var i = 0; i < values.Count; i++)
            {
                // プロパティ値が存在するなら、そのインデックスを取得、終了
                var value0 = values[i];
                if (value0.HasFloatValue && value0.FloatValue == value)
                {
                    valueIndex = i;
                    break;
                }
                if (value0.HasDoubleValue && value0.DoubleValue == value)
                {
                    valueIndex = i;
                    break;
                }
            }
            if (valueIndex >= values.Count)
            {
                values.Add(new Tile.Types.Value { FloatValue = value });
            }
            // プロパティ名インデックスとプロパティ値インデックスの組を追加
            feature.Tags.Add((uint)keyIndex);
            // The pair is always key index first, value index second, which is the order
            // DepthPoint.Load reads back.
            feature.Tags.Add((uint)valueIndex);
        }

        /// <summary>単純タイルに対してプロパティを追加する</summary>
        public static void SetProperty(this Mapbox.Vector.Tile.Tile.Feature feature, Mapbox.Vector.Tile.Tile.Layer parentLayer, string propertyName, string value)
        {
            // プロパティ名インデックスを更新
            var keyIndex = parentLayer.Keys.IndexOf(propertyName);
            if (keyIndex < 0)
            {
                keyIndex = parentLayer.Keys.Count;
                parentLayer.Keys.Add(propertyName);
            }
            // プロパティ値インデックスを更新（初回はStringValueを使用）
            var values = parentLayer.Values;
            // Same pooling rule as the first string overload, applied to the separate Tile type
            // under the fully qualified namespace.
            var valueIndex = values.Count;
            for (int i = 0; i < values.Count; i++)
            {
                var value0 = values[i];
                if (value0.HasStringValue && value0.StringValue == value)
                {
                    valueIndex = i;
                    break;
                }
            }
            if (valueIndex >= values.Count)
            {
                values.Add(new Mapbox.Vector.Tile.Tile.Value { StringValue = value });
            }
            // プロパティ名インデックスとプロパティ値インデックスの組を追加
            feature.Tags.Add((uint)keyIndex);
            feature.Tags.Add((uint)valueIndex);
        }

        /// <summary>メートル座標をMVTタイル座標系に変換する（標準タイルシステム）</summary>
        public static (System.Drawing.Point tileXY, System.Drawing.Point localXY) MetersToTileAndCoordinates(Point meters, int zoom)
        {
            // https://docs.microsoft.com/en-us/bingmaps/articles/bing-maps-tile-system
            // タイル座標、タイル内座標
            var m = TileSystem.MetersToPixel(meters, zoom);
            // The tile index is the pixel coordinate divided by 256 and truncated.
            var tileXY = new System.Drawing.Point((int)(m.X / 256.0), (int)(m.Y / 256.0));
            // The local position is the pixel remainder scaled by 16 and rounded. Pixel x 600.3
            // gives tile 2, remainder 88.3 and local 1412.8, rounded to 1413. A remainder of
            // 255.99 rounds to 4096, so local values run from 0 to 4096 inclusive.
            var localXY = new System.Drawing.Point((int)Math.Round(TILE2EXTENT * (m.X - 256 * tileXY.X)), (int)Math.Round(TILE2EXTENT * (m.Y - 256 * tileXY.Y)));
            return (tileXY, localXY);
        }

        /// <summary>メートルをMVT標準タイル座標に変換する</summary>
        public static System.Drawing.Point MetersToTile(Point meters, int zoom)
        {
            // https://docs.microsoft.com/en-us/bingmaps/articles/bing-maps-tile-system
            // タイル座標、タイル内座標
            var m = TileSystem.MetersToPixel(meters, zoom);
            // Same truncation as MetersToTileAndCoordinates, without the local part.
            return new System.Drawing.Point((int)(m.X / 256.0), (int)(m.Y / 256.0));
        }

        /// <summary>メートルのRect範囲に含まれるMVT標準タイルを取得する</summary>
        public static Int32Rect MetersToTiles(Rect meters, int zoom)
        {
            // The corners are converted separately, and Width and Height are plain index
            // differences, so a rectangle inside one tile gives 0 by 0. Their signs follow however
            // TileSystem orients Y.
            var r0 = MetersToTile(meters.BottomLeft, zoom);
            var r1 = MetersToTile(meters.TopRight, zoom);
            return new Int32Rect(r0.X, r0.Y, r1.X - r0.X, r1.Y - r0.Y);
        }

        /// <summary>MVT標準（タイル情報）でのタイルファイルパスを取得する</summary>
        public static string TileFilePath(string mapPath, int zoom, System.Drawing.Point tileXY, string extraExtension = "")
        {
            var ee = string.IsNullOrWhiteSpace(extraExtension) ? "" : extraExtension.Trim();
            // Builds mapPath/zoom/x/ then y plus the trimmed extension plus .pbf, with invariant
            // digits. Zoom 12, tile (3638, 1612) and extension ".d" give 12/3638/1612.d.pbf under
            // mapPath, and a blank extension is dropped.
            return System.IO.Path.Combine(mapPath, zoom.ToString(CultureInfo.InvariantCulture), tileXY.X.ToString(CultureInfo.InvariantCulture), FormattableString.Invariant($"{tileXY.Y}{ee}.pbf"));
        }

        /// <summary>標準タイル座標ファイルモデルでのタイルファイルパスを取得する</summary>
        public static string TileFilePath(int zoom, System.Drawing.Point tileXY, string extraExtension = "")
        {
            var ee = string.IsNullOrWhiteSpace(extraExtension) ? "" : extraExtension.Trim();
            // Same layout without a base folder, so the result is a relative path.
            return System.IO.Path.Combine(zoom.ToString(CultureInfo.InvariantCulture), tileXY.X.ToString(CultureInfo.InvariantCulture), FormattableString.Invariant($"{tileXY.Y}{ee}.pbf"));
        }
    }
}
