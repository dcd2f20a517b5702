/*
 * DXF conversions are checked on one small drawing, which the constructor writes into a new
 * temporary directory from the DRAWING code/value pairs. netDxf's DxfDocument.Load reads it, and
 * Converter turns it into GeoJSON with every point shifted by Offset, or into SVG through its
 * non-public ToSvgElement, reached by reflection. The SVG test also writes an 8 x 8 DTM beside the
 * drawing, from which the drawing's image is drawn. The layer text file is tested on its own:
 * loading, adding the drawing's layers, and storing only on change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using FenneMex.Dxf;
using FenneMex.DtmEx;
using FenneMex.SvgWriter;
using netDxf;
using Newtonsoft.Json.Linq;
using Xunit;
using Layer = FenneMex.Dxf.Layer;
using Path = System.IO.Path;

namespace Tests
{
    public class DxfTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string _Dxf;

        // Two layers (Walls red with lineweight 50, Notes ACI 7), a line, a green polyline, an
        // arc, a text, an attribute definition in model space and an image; "|" separates the pairs.
        const string DRAWING =
            "0 SECTION|2 TABLES|0 TABLE|2 LAYER|0 LAYER|2 Walls|62 1|370 50|0 LAYER|2 Notes|62 7|0 ENDTAB|0 ENDSEC|" +
            "0 SECTION|2 ENTITIES|" +
            "0 LINE|8 Walls|10 0|20 0|30 0|11 10|21 0|31 0|" +
            "0 LWPOLYLINE|8 Walls|62 3|90 3|70 0|10 0|20 0|10 5|20 5|10 10|20 0|" +
            "0 ARC|8 Notes|10 0|20 0|30 0|40 10|50 0|51 90|" +
            "0 TEXT|8 Notes|62 7|10 2|20 3|30 0|40 1.5|1 Quay 1|50 30|" +
            "0 ATTDEF|8 Notes|10 4|20 4|30 0|40 2|1 x|2 TITLE|3 Title?|" +
            "0 IMAGE|8 Photo|10 0|20 0|30 0|11 0.5|21 0|31 0|12 0|22 0.5|32 0|13 8|23 8|340 2A|" +
            "0 ENDSEC|0 SECTION|2 OBJECTS|0 IMAGEDEF|5 2A|1 survey.png|0 ENDSEC|0 EOF";

        public DxfTests()
        {
            Directory.CreateDirectory(_Dir);
            _Dxf = Path.Combine(_Dir, "site.dxf");
            // Each pair is split at its first space only, so a value such as "Quay 1" stays whole;
            // code and value then take a line each, joined by CRLF, as DXF text lays them out.
            File.WriteAllText(_Dxf, String.Join("\r\n", DRAWING.Split('|').SelectMany(p => p.Split(new[] { ' ' }, 2))) + "\r\n");
        }

        public void Dispose() => Directory.Delete(_Dir, true);

        /// <summary>
        /// Every expected GeoJSON coordinate is the drawing's coordinate plus (100, 50).
        /// </summary>
        static Point Offset(Point xy) => new Point(xy.X + 100, xy.Y + 50);

        static double[] Coordinates(JToken position) => position.Select(v => (double)v).ToArray();

        [Fact]
        public void ToGeoJson_ConvertsEntitiesAndHonoursLayerFile()
        {
            // As the map project does: load, read the layer file if any, write the GeoJSON file.
            var dxf = DxfDocument.Load(_Dxf);
            var geojson = Path.Combine(_Dir, "site.geojson");
            // No layer list: every layer is converted.
            Converter.ToGeoJson(dxf, _Dxf, "Harbour", null, Offset, geojson);

            var json = JObject.Parse(File.ReadAllText(geojson));
            Assert.Equal("FeatureCollection", (string)json["type"]);
            var f = json["features"].ToArray();
            // Six entities give five features: the image yields none, and the arc comes first,
            // ahead of the line that precedes it in the file. Ids are strings counting from 1.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, f.Select(x => (string)x["id"]));
            Assert.All(f, x => Assert.Equal("site.dxf", (string)x["properties"]["file"]));
            Assert.All(f, x => Assert.Equal("Harbour", (string)x["properties"]["project"]));
            Assert.NotNull(f[0]["properties"]["modified"]);

            // Arc: 90 degrees in 5 steps of 18, positions [x, y] after the conversion.
            var arc = f[0]["geometry"]["coordinates"].ToArray();
            Assert.Equal("LineString", (string)f[0]["geometry"]["type"]);
            Assert.Equal(6, arc.Length);
            // The arc runs from (10, 0) to (0, 10) around the origin, so after Offset from (110,
            // 50) to (100, 60).
            Assert.Equal(new[] { 110.0, 50.0 }, Coordinates(arc[0]));
            Assert.Equal(100.0, Coordinates(arc[5])[0], 6);
            Assert.Equal(60.0, Coordinates(arc[5])[1], 6);
            Assert.Equal("Notes", (string)f[0]["properties"]["layer"]);
            // The arc takes layer Notes' ACI 7 and gets no stroke property, only width 1.
            Assert.Null(f[0]["properties"]["stroke"]);
            Assert.Equal(1.0, (double)f[0]["properties"]["strokeWidth"]);

            Assert.Equal(new[] { 100.0, 50.0, 110.0, 50.0 }, f[1]["geometry"]["coordinates"].SelectMany(Coordinates));
            Assert.Equal("Walls", (string)f[1]["properties"]["layer"]);
            Assert.Equal(new[] { 100.0, 50.0, 105.0, 55.0, 110.0, 50.0 }, f[2]["geometry"]["coordinates"].SelectMany(Coordinates));
            // The polyline's own ACI 3 becomes green, 0x00FF00, as an integer RGB value.
            Assert.Equal(0x00FF00, (int)f[2]["properties"]["stroke"]);

            Assert.Equal("Point", (string)f[3]["geometry"]["type"]);
            Assert.Equal(new[] { 102.0, 53.0 }, Coordinates(f[3]["geometry"]["coordinates"]));
            Assert.Equal("Quay 1", (string)f[3]["properties"]["text"]);
            Assert.Equal(15.0, (double)f[3]["properties"]["height"]);
            Assert.Equal(30.0, (double)f[3]["properties"]["rotation"]);

            // The attribute definition is listed under LAYOUT.Model rather than its DXF layer
            // Notes, carries its tag TITLE rather than its default x, and sits at (4, 4) plus the
            // offset.
            Assert.Equal("LAYOUT.Model", (string)f[4]["properties"]["layer"]);
            Assert.Equal("TITLE", (string)f[4]["properties"]["text"]);
            Assert.Equal(10.0, (double)f[4]["properties"]["height"]);
            Assert.Equal(new[] { 104.0, 54.0 }, Coordinates(f[4]["geometry"]["coordinates"]));

            // A layer file turns Walls off (the name matches ignoring case): its line and polyline go.
            var layerFile = Path.Combine(_Dir, "site.txt");
            File.WriteAllText(layerFile, "WALLS off\nNotes on\n");
            var layers = new List<Layer>();
            Layer.LoadFile(layers, layerFile);
            var sw = new StringWriter();
            // The same conversion, written to a TextWriter and filtered by the layer list.
            dxf.ToGeoJson(_Dxf, "Harbour", layers, Offset, sw);
            var filtered = JObject.Parse(sw.ToString())["features"];
            // Left are the arc and text on Notes and the attribute definition on LAYOUT.Model.
            Assert.Equal(new[] { "Notes", "Notes", "LAYOUT.Model" }, filtered.Select(x => (string)x["properties"]["layer"]));

            var notDxf = Path.Combine(_Dir, "notes.dxf");
            File.WriteAllText(notDxf, "Shopping list\nbread\n");
            // netDxf rejects a plain text file with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => { DxfDocument.Load(notDxf); });
        }

        [Fact]
        public void ToSvgElement_DrawsLayersAsGroupsWithAciStrokes()
        {
            var dxf = DxfDocument.Load(_Dxf);
            // Both methods are private statics, fetched by reflection and invoked with a null
            // target.
            var convert = typeof(Converter).GetMethod("ToSvgElement", BindingFlags.NonPublic | BindingFlags.Static);
            var bounds = (Rect)typeof(Converter).GetMethod("GetBoundsDxf", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dxf });
            Assert.Equal(new Rect(0, 0, 10, 5), bounds);

            // A DTM named as the image lies beside the drawing: the image is drawn from it.
            using (var dtm = new FenneMex.DtmEx.Document(Path.Combine(_Dir, "survey.dtm"), DocumentMode.WRITEONLY, new DocumentSettings(8, 0.5, new[] { SectionName.MUNi, SectionName.LAVd })))
            {
                // One 8 x 8 area of cells 0.5 wide, every depth -12.5, at index (0, 0) with a
                // timestamp 1000 seconds after the Unix epoch; Flush writes it before the
                // converter runs.
                var depths = Enumerable.Repeat(-12.5, 64).ToArray();
                dtm.AddEmptyArea(new System.Drawing.Point(0, 0), DateTimeOffset.FromUnixTimeSeconds(1000), 0, 0).SetContent(SectionName.LAVd, depths, 0, 64);
                dtm.Flush();
            }
            var log = new List<string>();
            // Runs ToSvgElement into memory, recording the first text of each log callback, and
            // parses the result. Arguments: the log, the SVG writer, the drawing, the drawing's
            // directory, the layer list, a null and the black background.
            XElement Svg(IEnumerable<Layer> layers)
            {
                var ms = new MemoryStream();
                using (var w = new Writer(ms, Writer.Options.NONE))
                    convert.Invoke(null, new object[] { (Action<string, string>)((a, b) => log.Add(a)), w, dxf, _Dir, layers, null, ConversionOptions.BACKGROUND_BLACK });
                // Ignore lets the reader pass over a DOCTYPE instead of throwing, as the default
                // Prohibit would.
                using (var r = XmlReader.Create(new MemoryStream(ms.ToArray()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    return XDocument.Load(r).Root;
            }

            XNamespace ns = "http://www.w3.org/2000/svg";
            // Four top-level groups: the image, two for layer Walls and one for the Notes text;
            // the single log entry shows the image came from the DTM.
            var groups = Svg(null).Elements(ns + "g").ToArray();
            Assert.Equal(4, groups.Length);
            Assert.Equal(new[] { "DTM" }, log);
            Assert.NotNull(groups[0].Element(ns + "style"));
            var image = groups[0].Descendants(ns + "image").Single();
            Assert.StartsWith("data:image/png;base64,", (string)image.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink")));
            // 8 cells of 0.5 make the image 4 units wide.
            Assert.Equal("4.00", (string)image.Attribute("width"));
            // Lines and polylines get a group each for layer Walls: red, lineweight 50 (0.50 mm), no fill.
            foreach (var g in groups.Skip(1).Take(2))
            {
                Assert.Equal("#FF0000", (string)g.Attribute("stroke"));
                Assert.Equal("0.50", (string)g.Attribute("stroke-width"));
                Assert.Equal("none", (string)g.Attribute("fill"));
            }
            var line = groups[1].Element(ns + "path");
            Assert.Equal("M0.00 0.00 L10.00 0.00", (string)line.Attribute("d"));
            // The line inherits its group's stroke, while the polyline's own ACI 3 overrides it
            // with green.
            Assert.Null(line.Attribute("stroke"));
            var polyline = groups[2].Element(ns + "path");
            Assert.Equal("M0.00 0.00 L5.00 5.00 L10.00 0.00", (string)polyline.Attribute("d"));
            Assert.Equal("#00FF00", (string)polyline.Attribute("stroke"));
            // ACI 7 is white on a black background; the font is four times the text height.
            var text = groups[3].Element(ns + "text");
            Assert.Equal("Quay 1", text.Value);
            Assert.Equal("white", (string)text.Attribute("fill"));
            Assert.Equal("6", (string)text.Attribute("font-size"));

            // Names match ignoring case, so "walls" turns Walls off, and Photo off drops the
            // image: no path is left and the one text stays.
            var onlyNotes = Svg(new[] { new Layer { Name = "walls", IsEnabled = false }, new Layer { Name = "Photo", IsEnabled = false } });
            Assert.Empty(onlyNotes.Descendants(ns + "path"));
            Assert.Single(onlyNotes.Descendants(ns + "text"));
        }

        [Fact]
        public void LayerFile_LoadUpdateStore()
        {
            var path = Path.Combine(_Dir, "layers.txt");
            // A name may hold spaces; a line without a state is on; a repeated name keeps the first.
            File.WriteAllText(path, "Walls off\nSea bed 0\nNotes\nWalls on\n");
            var layers = new List<Layer>();
            Layer.LoadFile(layers, path);
            // Layers of the drawing not in the file are added, on; known ones keep their state.
            Layer.UpdateBuffer(layers, new[] { new netDxf.Tables.Layer("WALLS"), new netDxf.Tables.Layer("Piles") });
            // WALLS matches the file's Walls, so it keeps its off state and is not added again;
            // Piles is new and goes last, on.
            Layer.StoreFile(path, layers);
            // "Sea bed 0" reads as off and a bare "Notes" as on; the first Walls line wins over
            // the later "Walls on". Lines end with Environment.NewLine.
            Assert.Equal("Walls off\r\nSea bed off\r\nNotes on\r\nPiles on\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(path));

            // An unchanged list leaves the file alone.
            var old = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(path, old);
            Layer.StoreFile(path, layers);
            // An unchanged write time proves the second StoreFile did not rewrite the file.
            Assert.Equal(old, File.GetLastWriteTime(path));
        }
    }
}
