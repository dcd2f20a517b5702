// Stand-in for tippecanoe, which no registry here serves. It takes the arguments
// FenneMex.MapServer.MapProject.ToVectorMap passes:
//   tippecanoe.exe -e <directory> [--clip-bounding-box=lon1,lat1,lon2,lat2] [--other-flags] -z<maxzoom> <file.geojson>...
// and writes the GeoJSON features (Point, LineString, Polygon and their Multi forms, with their
// properties) into uncompressed <directory>/z/x/y.pbf vector tiles, zooms 0 to maxzoom, one layer
// per file named after it, with the project's vector tile classes (FenneMex.MapData). Geometry is
// not clipped: a part goes whole into each tile its bounding box touches, and parts outside the
// clip box are left out. Other flags are accepted and ignored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using FenneMex.GeoTransform;
using FenneMex.MapData;
using FenneMex.MapData.VectorTile;
using Newtonsoft.Json.Linq;

namespace Tippecanoe
{
    /// <summary>
    /// Reads the GeoJSON files named on the command line and writes vector tiles for every zoom
    /// from 0 to the maximum, with one layer per input file. Main parses the arguments. AddFeature
    /// projects each part to pixels and adds it to every tile under its bounding box.
    /// EncodeGeometry turns the pixel points into commands and zigzag-encoded deltas. All tiles
    /// gather in one dictionary keyed by zoom, x and y, and are stored only at the end. Unlike
    /// tippecanoe, which clips and simplifies each feature per tile, this stub copies whole,
    /// unsimplified parts and ignores every flag except -e, -z and --clip-bounding-box.
    /// </summary>
    public static class Program
    {
        const uint EXTENT = 4096;
        const uint MOVETO = 1, LINETO = 2, CLOSEPATH = 7;

        public static int Main(string[] args)
        {
            string outputDirectory = null;
            int maxZoom = 14;
            Rect clip = Rect.Empty;
            var inputs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (a == "-e")
                    outputDirectory = args[++i];
                else if (a.StartsWith("-z"))
                    maxZoom = int.Parse(a.Length > 2 ? a.Substring(2) : args[++i], CultureInfo.InvariantCulture);
                else if (a.StartsWith("--clip-bounding-box="))
                {
                    var v = a.Substring(a.IndexOf('=') + 1).Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    clip = new Rect(new Point(v[0], v[1]), new Point(v[2], v[3]));
                }
                else if (!a.StartsWith("-"))
                    inputs.Add(a);
            }
            if (outputDirectory == null || inputs.Count == 0)
            {
                Console.Error.WriteLine("Usage: tippecanoe -e <directory> [--clip-bounding-box=lon1,lat1,lon2,lat2] [-z<maxzoom>] <file.geojson>...");
                return 2;
            }

            var tiles = new Dictionary<(int, int, int), Tile>();
            foreach (var input in inputs)
            {
                string layerName = Path.GetFileNameWithoutExtension(input);
                foreach (JObject feature in JObject.Parse(File.ReadAllText(input))["features"] ?? new JArray())
                {
                    var geometry = (JObject)feature["geometry"];
                    if (geometry == null)
                        continue;
                    for (int zoom = 0; zoom <= maxZoom; zoom++)
                        AddFeature(tiles, layerName, feature, geometry, zoom, clip);
                }
            }
            foreach (var kv in tiles)
            {
                var (z, x, y) = kv.Key;
                var path = MVT.TileFilePath(outputDirectory, z, new System.Drawing.Point(x, y));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                kv.Value.Store(path);
            }
            Console.Error.WriteLine($"tippecanoe: {tiles.Count} tiles written to {outputDirectory}");
            return 0;
        }

        /// <summary>
        /// The geometry's kind and its parts (a point set, a line or a polygon), each part a list of
        /// lon/lat point lists (a polygon's rings).
        /// </summary>
        static (Tile.Types.GeomType, List<List<List<Point>>>) Parts(JObject geometry)
        {
            List<Point> Line(JToken t) => t.Select(p => new Point((double)p[0], (double)p[1])).ToList();
            var c = geometry["coordinates"];
            switch ((string)geometry["type"])
            {
                case "Point": return (Tile.Types.GeomType.Point, new List<List<List<Point>>> { new List<List<Point>> { Line(new JArray(c)) } });
                case "MultiPoint": return (Tile.Types.GeomType.Point, new List<List<List<Point>>> { new List<List<Point>> { Line(c) } });
                case "LineString": return (Tile.Types.GeomType.Linestring, new List<List<List<Point>>> { new List<List<Point>> { Line(c) } });
                case "MultiLineString": return (Tile.Types.GeomType.Linestring, c.Select(l => new List<List<Point>> { Line(l) }).ToList());
                case "Polygon": return (Tile.Types.GeomType.Polygon, new List<List<List<Point>>> { c.Select(Line).ToList() });
                case "MultiPolygon": return (Tile.Types.GeomType.Polygon, c.Select(p => p.Select(Line).ToList()).ToList());
                default: return (Tile.Types.GeomType.Unknown, new List<List<List<Point>>>());
            }
        }

        static void AddFeature(Dictionary<(int, int, int), Tile> tiles, string layerName, JObject feature, JObject geometry, int zoom, Rect clip)
        {
            var (type, parts) = Parts(geometry);
            foreach (var part in parts)
            {
                var lonlat = part.SelectMany(l => l).ToList();
                if (lonlat.Count == 0)
                    continue;
                var bounds = new Rect(lonlat[0], lonlat[0]);
                foreach (var p in lonlat)
                    bounds.Union(p);
                if (!clip.IsEmpty && !clip.IntersectsWith(bounds))
                    continue;
                var pixels = part.Select(l => l.Select(p => TileSystem.LatLongToPixelXY(p, zoom)).ToList()).ToList();
                var pixelBounds = new Rect(TileSystem.LatLongToPixelXY(bounds.TopLeft, zoom), TileSystem.LatLongToPixelXY(bounds.BottomRight, zoom));
                var first = TileSystem.PixelToTile(pixelBounds.TopLeft);
                var last = TileSystem.PixelToTile(pixelBounds.BottomRight);
                for (int x = first.X; x <= last.X; x++)
                    for (int y = first.Y; y <= last.Y; y++)
                    {
                        var mvtFeature = new Tile.Types.Feature { Type = type };
                        // The part is encoded whole, relative to this tile's origin, so its
                        // coordinates can fall far outside 0 to 4096, where tippecanoe would clip
                        // them at the tile edge plus a small buffer.
                        EncodeGeometry(mvtFeature, type, pixels, x * 256.0, y * 256.0);
                        if (mvtFeature.Geometry.Count == 0)
                            continue;
                        if (!tiles.TryGetValue((zoom, x, y), out var tile))
                            tiles.Add((zoom, x, y), tile = new Tile());
                        var layer = tile.Layers.FirstOrDefault(l => l.Name == layerName);
                        if (layer == null)
                            tile.Layers.Add(layer = new Tile.Types.Layer { Name = layerName, Version = 2, Extent = EXTENT });
                        if (ulong.TryParse((string)feature["id"], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                            mvtFeature.Id = id;
                        foreach (var property in (feature["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        {
                            if (property.Value.Type == JTokenType.Integer || property.Value.Type == JTokenType.Float)
                                mvtFeature.SetProperty(layer, property.Name, (float)property.Value);
                            else if (property.Value.Type != JTokenType.Null)
                                mvtFeature.SetProperty(layer, property.Name, property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Newtonsoft.Json.Formatting.None));
                        }
                        layer.Features.Add(mvtFeature);
                    }
            }
        }

        static uint Command(uint id, int count) => (uint)((count << 3) | (int)id);

        static uint Zigzag(int i) => (uint)((i << 1) ^ (i >> 31));

        /// <summary>
        /// Points in tile units of 1/16 pixel; repeated points are dropped, lines keep at least two
        /// points and rings at least three before ClosePath.
        /// </summary>
        static void EncodeGeometry(Tile.Types.Feature feature, Tile.Types.GeomType type, List<List<Point>> lines, double originX, double originY)
        {
            int cx = 0, cy = 0;
            var scale = EXTENT / 256.0;
            foreach (var line in lines)
            {
                var points = new List<(int, int)>();
                foreach (var p in line)
                {
                    var q = ((int)Math.Round((p.X - originX) * scale), (int)Math.Round((p.Y - originY) * scale));
                    if (type == Tile.Types.GeomType.Point || points.Count == 0 || points[points.Count - 1] != q)
                        points.Add(q);
                }
                bool isRing = type == Tile.Types.GeomType.Polygon;
                if (isRing && points.Count > 1 && points[0] == points[points.Count - 1])
                    points.RemoveAt(points.Count - 1);
                if (type == Tile.Types.GeomType.Point && points.Count > 0)
                {
                    feature.Geometry.Add(Command(MOVETO, points.Count));
                    foreach (var (x, y) in points)
                    {
                        feature.Geometry.Add(Zigzag(x - cx));
                        feature.Geometry.Add(Zigzag(y - cy));
                        (cx, cy) = (x, y);
                    }
                    continue;
                }
                if (type == Tile.Types.GeomType.Point || points.Count < (isRing ? 3 : 2))
                    continue;
                for (int i = 0; i < points.Count; i++)
                {
                    if (i < 2)
                        feature.Geometry.Add(i == 0 ? Command(MOVETO, 1) : Command(LINETO, points.Count - 1));
                    var (x, y) = points[i];
                    feature.Geometry.Add(Zigzag(x - cx));
                    feature.Geometry.Add(Zigzag(y - cy));
                    (cx, cy) = (x, y);
                }
                if (isRing)
                    feature.Geometry.Add(Command(CLOSEPATH, 1));
            }
        }
    }
}
