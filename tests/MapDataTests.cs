/*
 * Round-trips map data through the FenneMex.MapData code: depth points through vector tile files,
 * coordinates between TileSystem and WebMercator, compressed and plain .pbf files, tag pooling in
 * layers, and navigation marks from XML. Each test works in its own temporary directory, which is
 * created in the constructor and deleted in Dispose. Since xUnit builds a new instance per test,
 * no files are shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using FenneMex.GeoTransform;
using FenneMex.MapData;
using FenneMex.MapData.VectorTile;
using Google.Protobuf;
using Xunit;

namespace Tests
{
    public class MapDataTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public MapDataTests() { Directory.CreateDirectory(_Dir); }

        public void Dispose() { Directory.Delete(_Dir, true); }

        /// <summary>
        /// Web Mercator metres per pixel at the equator for 256-pixel tiles: about 156543.03 at
        /// zoom 0, halving with each zoom, so about 0.2986 at zoom 19.
        /// </summary>
        static double Resolution(int zoom) => 2 * Math.PI * 6378137 / (256.0 * (1 << zoom));

        [Fact]
        public void DepthPointsWrittenToTilesLoadBackAtTheSamePlaces()
        {
            // A small area near 4.3E 51.9N in Web Mercator metres, as MapProject hands them over.
            var origin = WebMercator.Instance.GpsToLocal(new Point(4.3, 51.9));
            // The points step 37 m east and 23 m south, since Y shrinks southward. Their depths
            // differ by 0.5, so each one can be found again by its depth alone.
            var points = Enumerable.Range(0, 20)
                .Select(i => DepthPoint.Create(new Point(origin.X + 37 * i, origin.Y - 23 * i), 1.141 + 0.5 * i, "a.xyz"))
                .ToList();
            foreach (var zoom in new[] { 7, 13, 19 })
            {
                var mapPath = Path.Combine(_Dir, "z" + zoom);
                var tiles = DepthPoint.ToMapTiles(new Dictionary<string, List<DepthPoint>> { { "depth", points } }, zoom, "2026-12-14");
                // Every point lands in exactly one tile: the per-tile counts add up to the input
                // count.
                Assert.Equal(points.Count, tiles.Values.Sum(DepthPoint.CountPoints));
                // The first point lies in the tile that TileSystem (and so the PNG tiles) gives it.
                Assert.Contains(TileSystem.PixelToTile(TileSystem.MetersToPixel(points[0].Point, zoom)), tiles.Keys);
                foreach (var kv in tiles)
                {
                    var path = MVT.TileFilePath(mapPath, zoom, kv.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    kv.Value.Store(path);
                }
                // Each tile file is loaded back and its "depth" layer collected. The layer name is
                // the dictionary key the points went in under.
                var loaded = tiles.Keys.SelectMany(t => DepthPoint.Load(mapPath, zoom, t)["depth"]).ToList();
                Assert.Equal(points.Count, loaded.Count);
                foreach (var p in points)
                {
                    // Depths are rounded up to whole centimetres: 1.141 comes back as 1.15.
                    var expected = Math.Ceiling(100 * p.Depth) / 100;
                    // The 1e-4 window avoids floating-point misses. Single also proves that no two
                    // loaded points share a depth.
                    var q = loaded.Single(l => Math.Abs(l.Depth - expected) < 1e-4);
                    // The tolerance is a sixteenth of a pixel: about 76 m at zoom 7 (1222.99 / 16)
                    // and about 1.9 cm at zoom 19.
                    Assert.True((q.Point - p.Point).Length < Resolution(zoom) / 16, $"zoom {zoom}: {p.Point} came back as {q.Point}");
                }
            }
        }

        [Fact]
        public void TileSystemAgreesWithWebMercatorAndRoundTrips()
        {
            // A point in the southern and western hemispheres, so negative longitude and latitude
            // are covered.
            var lonlat = new Point(-70.25, -33.5);
            var meters = WebMercator.Instance.GpsToLocal(lonlat);
            foreach (var zoom in new[] { 1, 10, 20 })
            {
                var pixel = TileSystem.MetersToPixel(meters, zoom);
                Assert.True((TileSystem.LatLongToPixelXY(lonlat, zoom) - pixel).Length < 1e-6);
                Assert.True((TileSystem.PixelToMeters(pixel, zoom) - meters).Length < 1e-6);
                // Tile rows grow southward: the tile holding the pixel starts at or north-west of it.
                var tile = TileSystem.PixelToTile(pixel);
                var corner = TileSystem.TileXYToPixelXY(tile);
                Assert.InRange(pixel.X - corner.X, 0, 256);
                Assert.InRange(pixel.Y - corner.Y, 0, 256);
                // The pixel is truncated to whole numbers here. The tolerance of two pixels' worth
                // of longitude degrees (about 2.7e-6° at zoom 20) also covers latitude, because a
                // Mercator pixel spans fewer latitude degrees than longitude degrees away from the
                // equator.
                var back = TileSystem.PixelXYToLatLong(new System.Drawing.Point((int)pixel.X, (int)pixel.Y), zoom);
                Assert.True(Math.Abs(back.X - lonlat.X) < 360.0 / (256 << zoom) * 2 && Math.Abs(back.Y - lonlat.Y) < 360.0 / (256 << zoom) * 2);
            }
            // At 60° latitude the ground resolution is half the equatorial one, because cos 60° =
            // 0.5: about 78271.52 m per pixel at zoom 0.
            Assert.Equal(Resolution(0) * Math.Cos(60 * Math.PI / 180), TileSystem.GroundResolution(60, 0), 6);
        }

        [Fact]
        public void PbfLoadsPlainZlibAndGzip()
        {
            var tile = new Tile();
            // Version 2 and an extent of 4096 are the usual vector tile layer values.
            var layer = new Tile.Types.Layer { Name = "depth", Version = 2, Extent = 4096 };
            var feature = new Tile.Types.Feature { Type = Tile.Types.GeomType.Point };
            feature.SetProperty(layer, "source", "x");
            feature.SetProperty(layer, "depth", 2.5f);
            layer.Features.Add(feature);
            tile.Layers.Add(layer);
            var raw = tile.ToByteArray();

            var gzip = new MemoryStream();
            // leaveOpen is true, so disposing the compressor flushes its output while the
            // MemoryStream stays readable.
            using (var z = new GZipStream(gzip, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length);
            var zlib = new MemoryStream();
            // The two-byte zlib header is written before raw deflate data, so Load sees a
            // zlib-framed stream.
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (var z = new DeflateStream(zlib, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length);

            foreach (var bytes in new[] { raw, gzip.ToArray(), zlib.ToArray() })
            {
                var path = Path.Combine(_Dir, "t.pbf");
                File.WriteAllBytes(path, bytes);
                // Generated protobuf messages compare by value, so one expected tile checks all
                // three encodings. The same file path is overwritten each time.
                Assert.Equal(tile, MVT.Load(path));
            }
        }

        [Fact]
        public void SetPropertyPoolsEqualValues()
        {
            var layer = new Tile.Types.Layer { Name = "l" };
            var f1 = new Tile.Types.Feature();
            var f2 = new Tile.Types.Feature();
            f1.SetProperty(layer, "name", "buoy");
            f1.SetProperty(layer, "depth", 3f);
            f2.SetProperty(layer, "name", "buoy");
            f2.SetProperty(layer, "depth", 4f);
            // Keys are pooled per layer: the second feature reuses "name" and "depth". Values are
            // pooled too: "buoy" is stored once, while 3 and 4 are separate, giving three values.
            Assert.Equal(new[] { "name", "depth" }, layer.Keys);
            Assert.Equal(3, layer.Values.Count);
            // Tags are key-index/value-index pairs: f1 is name=0/"buoy"=0 and depth=1/3=1, and f2
            // differs only in its depth value, 4 = index 2.
            Assert.Equal(new uint[] { 0, 0, 1, 1 }, f1.Tags);
            Assert.Equal(new uint[] { 0, 0, 1, 2 }, f2.Tags);
        }

        [Fact]
        public void NaviMarksLoadWithPositionsInDegrees()
        {
            var path = Path.Combine(_Dir, "marks.xml");
            File.WriteAllText(path, "<Navimarks><Navimark><Name>North 1</Name><EstNo>12</EstNo>" +
                "<Longitude>270000000</Longitude><Latitude>3540000000</Latitude><Colour>Y</Colour></Navimark>" +
                "<Navimark><Name>B</Name></Navimark></Navimarks>");
            var marks = NaviMark.Load(path);
            Assert.Equal(2, marks.Count);
            Assert.Equal("North 1", marks[0].Name);
            Assert.Equal("Y", marks[0].Color);
            Assert.Equal(4.5, marks[0].Position.X, 9);
            Assert.Equal(59.0, marks[0].Position.Y, 9);
            // A mark without Longitude and Latitude elements still loads, with a NaN position.
            Assert.True(double.IsNaN(marks[1].Position.X));
        }
    }
}
