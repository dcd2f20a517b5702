/*
 * Converts between depth soundings held as points in metre coordinates and vector tiles whose
 * point features carry a depth tag. Load reads one tile file through MVT and takes each point
 * feature's first coordinate. It rescales that coordinate from the layer's own extent to
 * standard-tile pixels, converts it to metres and groups the results by layer name. ToMapTiles
 * goes the other way: it buckets each point by the tile that holds it at the given zoom, keeps one
 * layer per name inside each tile, and writes depth, an optional shared timestamp and an optional
 * source as pooled tags. CountPoints counts point-type features without reading their geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using FenneMex.GeoTransform;
using FenneMex.MapData.VectorTile;

namespace FenneMex.MapData
{
    /// <summary>
    /// One sounding: Point is in metres, as produced by TileSystem.PixelToMeters and consumed by
    /// MVT.MetersToTileAndCoordinates. Depth is NaN when a loaded feature had no usable depth tag.
    /// Source is null for loaded points and is only written out by ToMapTiles when it is non-blank.
    /// </summary>
    public struct DepthPoint
    {
        #region property names and values

        /// <summary>
        /// Tag keys shared by Load and ToMapTiles; Load only reads the depth key, while ToMapTiles
        /// can write all three.
        /// </summary>
        internal const string PROPERTYNAME_DEPTH = "depth";
        internal const string PROPERTYNAME_SOURCE = "source";
        internal const string PROPERTYNAME_TIMESTAMP = "timestamp";

        #endregion

        public Point Point;
        public double Depth;
        public string Source;

        public static DepthPoint Create(Point point, double depth, string source)
        {
            return new DepthPoint { Point = point, Depth = depth, Source = source };
        }

        /// <summary>
        /// Counts features whose type is Point across every layer; a feature holding several points
        /// still counts once, and features of other geometry types are skipped.
        /// </summary>
        public static int CountPoints(Tile mvt)
        {
            var count = 0;
            foreach (var layer in mvt.Layers)
            {
                foreach (var feature in layer.Features)
                {
                    if (feature.Type == Tile.Types.GeomType.Point)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one list per layer name; a layer with no point features still gets an empty
        /// list. The tile file has to exist, because MVT.Load opens it directly and File.OpenRead
        /// throws otherwise.
        /// </summary>
        public static Dictionary<string, List<DepthPoint>> Load(string mapPath, int zoom, System.Drawing.Point tileXY, string extraExtension = "")
        {
            // 点だけが取り出される前提で取り扱い
            var m = MVT.Load(MVT.TileFilePath(mapPath, zoom, tileXY, extraExtension));
            // 標準タイルのピクセル座標
            var m0 = TileSystem.TileXYToPixelXY(tileXY);

            var layerName2Points = new Dictionary<string, List<DepthPoint>>();
            foreach (var layer in m.Layers)
            {
                // The layer's own grid size. extentRatio rescales layer units to the 256-pixel
                // standard tile: extent 4096 gives 1/16, so a local x of 2048 lands 128 pixels
                // past the tile's origin m0.
                var extent = layer.Extent; // 256～4096
                var extentRatio = 256.0 / extent;
                // 初回だけ追加
                List<DepthPoint> points;
                // Layers sharing a name merge into one list instead of failing on a duplicate key.
                if (!layerName2Points.TryGetValue(layer.Name, out points))
                {
                    points = new List<DepthPoint>();
                    layerName2Points.Add(layer.Name, points);
                }

                foreach (var f in layer.Features)
                {
                    if (f.Type == Tile.Types.GeomType.Point)
                    {
                        // Geometry[0] is the command integer; indices 1 and 2 are the
                        // zigzag-encoded parameters of the first MoveTo, which are offsets from
                        // the tile's origin. Any further points in the same feature are not read.
                        var x = MVT.ZigzagToInteger(f.Geometry[1]);
                        var y = MVT.ZigzagToInteger(f.Geometry[2]);

                        var depth = double.NaN;
                        // Tags alternate a key index and a value index into the layer's Keys and
                        // Values tables; when a feature carries several depth tags, the last one
                        // wins.
                        for (var i = 0; i < f.Tags.Count; i += 2)
                        {
                            var key = layer.Keys[(int)f.Tags[i]];
                            var value = layer.Values[(int)f.Tags[i + 1]];
                            if (key == PROPERTYNAME_DEPTH)
                            {
                                // Float, double and numeric text are accepted; any other value
                                // kind leaves NaN. double.Parse throws FormatException for text
                                // that is not a number in invariant format.
                                if (value.HasFloatValue)
                                    depth = value.FloatValue;
                                else if (value.HasDoubleValue)
                                    depth = value.DoubleValue;
                                else if (value.HasStringValue)
                                    depth = double.Parse(value.StringValue, CultureInfo.InvariantCulture);
                                else
                                    depth = double.NaN;
                            }
                        }
                        // extentとタイルサイズの違いで、どうしても隙間が生じる
                        var metersXY = TileSystem.PixelToMeters(new Point(m0.X + x * extentRatio, m0.Y + y * extentRatio), zoom);
                        // Source stays null because the source tag is not read back from the tile.
                        points.Add(Create(metersXY, depth, null));
                    }
                }
            }
            return layerName2Points;
        }


        /// <summary>水深Pointsを2種類のMapTileに変換する</summary>
        /// <param name="depthPoints">水深Points</param>
        /// <param name="timestampText">時刻テキスト</param>
        public static Dictionary<System.Drawing.Point, Tile> ToMapTiles(Dictionary<string, List<DepthPoint>> depthPoints, int zoom, string timestampText)
        {
            // Output tiles keyed by tile index; a tile is created only when at least one point
            // falls into it.
            var tileXY2Tile = new Dictionary<System.Drawing.Point, Tile>();
            // One property helper per layer name and tile, so each helper always wraps the single
            // layer object made for that pair.
            var layerNameAndTileXY2Props = new Dictionary<(string, System.Drawing.Point), PropertyDictionaryOfDepthTiles>();

            foreach (var d in depthPoints)
            {
                var layerName = d.Key;
                var points = d.Value;
                // Null or empty lists produce neither tiles nor layers.
                if (points == null || points.Count == 0)
                    continue;

                foreach (var point in points)
                {
                    // Splits the metre coordinate into the containing tile and a 0 to 4096
                    // position inside it at this zoom.
                    var tileAndLocalXY = MVT.MetersToTileAndCoordinates(point.Point, zoom);
                    var tileXY = tileAndLocalXY.Item1;
                    var localXY = tileAndLocalXY.Item2;

                    // タイルごとの4096x4096タイル座標系MVT格納タイル
                    Tile tile = null;
                    if (!tileXY2Tile.TryGetValue(tileXY, out tile))
                    {
                        tile = new Tile();
                        tileXY2Tile.Add(tileXY, tile);
                    }

                    // タイルごとの4096x4096タイル座標系MVTレイヤー
                    Tile.Types.Layer layer = tile.Layers.FirstOrDefault(l => l.Name == layerName);
                    if(layer == null)
                    {
                        layer = new Tile.Types.Layer { Extent = MVT.EXTENT, Version = MVT.LAYER_VERSION, Name = layerName };
                        tile.Layers.Add(layer);
                    }

                    // タイルごとの4096x4096タイル座標系MVTフィーチャー
                    Tile.Types.Feature feature = new Tile.Types.Feature { Type = Tile.Types.GeomType.Point };
                    // The geometry is a single MoveTo command followed by the zigzag-encoded local
                    // x and y.
                    feature.Geometry.Add(MVT.COMMAND_MOVETO_ONE);
                    feature.Geometry.Add(MVT.IntegerToZigzag(localXY.X));
                    feature.Geometry.Add(MVT.IntegerToZigzag(localXY.Y));

                    // 同じレイヤー／タイルのプロパティセット取得
                    var k = (layerName, tileXY);
                    PropertyDictionaryOfDepthTiles props;
                    if (!layerNameAndTileXY2Props.TryGetValue(k, out props))
                    {
                        props = new PropertyDictionaryOfDepthTiles(layer);
                        layerNameAndTileXY2Props.Add(k, props);
                    }

                    // プロパティ追加
                    props.SetDepthProperty(feature, PROPERTYNAME_DEPTH, (float)point.Depth);
                    if (!string.IsNullOrWhiteSpace(timestampText))
                        props.SetProperty(feature, PROPERTYNAME_TIMESTAMP, timestampText);
                    if (!string.IsNullOrWhiteSpace(point.Source))
                        props.SetProperty(feature, PROPERTYNAME_SOURCE, point.Source);

                    // The feature is added to the layer only after its tags are set.
                    layer.Features.Add(feature);
                }
            }
            return tileXY2Tile;
        }
    }
}
