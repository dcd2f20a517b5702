// Stand-in for the netDxf library (not served by any registry here): the drawing document that
// FenneMex loads and saves. Load reads an ASCII DXF: its LAYER table, its LINE, LWPOLYLINE, ARC,
// CIRCLE, TEXT and IMAGE (with the IMAGEDEF's file) entities, and the attribute definitions of the
// blocks that its layouts use. Save writes an ASCII DXF with the layers and the LWPOLYLINEs, all
// that FenneMex saves. Written from its callers; only the members they use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        readonly List<Line> _Lines = new List<Line>();
        readonly List<LwPolyline> _LwPolylines = new List<LwPolyline>();
        readonly List<Arc> _Arcs = new List<Arc>();
        readonly List<Circle> _Circles = new List<Circle>();
        readonly List<Text> _Texts = new List<Text>();
        readonly List<Image> _Images = new List<Image>();
        readonly List<Layout> _Layouts = new List<Layout>();

        public IEnumerable<Line> Lines => _Lines;
        public IEnumerable<LwPolyline> LwPolylines => _LwPolylines;
        public IEnumerable<Arc> Arcs => _Arcs;
        public IEnumerable<Circle> Circles => _Circles;
        public IEnumerable<Text> Texts => _Texts;
        public IEnumerable<Image> Images => _Images;
        public IEnumerable<Layout> Layouts => _Layouts;

        /// <summary>
        /// This only appends the polyline, and its layer enters the layer table at Save. netDxf's
        /// AddEntity also registers the entity's layer and other table objects in the document and
        /// gives the entity a handle.
        /// </summary>
        public void AddEntity(LwPolyline polyline)
        {
            _LwPolylines.Add(polyline);
        }

        /// <summary>
        /// Reads an ASCII DXF file; throws InvalidDataException for anything else.
        /// </summary>
        public static DxfDocument Load(string file)
        {
            var doc = new DxfDocument();
            var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            var blocksByName = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
            // BLOCK entities and LAYOUT objects both point at the block record by its handle.
            var blocksByRecord = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
            var imageDefinitions = new Dictionary<string, ImageDefinition>(StringComparer.OrdinalIgnoreCase);
            var imageDefinitionHandles = new List<(Image, string)>();
            var layoutBlockRecords = new List<(Layout, string)>();

            Layer LayerOf(Record r)
            {
                var name = r.String(8) ?? "0";
                if (!layers.TryGetValue(name, out var layer))
                    layers.Add(name, layer = new Layer(name));
                return layer;
            }
            Block BlockNamed(string name)
            {
                if (!blocksByName.TryGetValue(name, out var block))
                    blocksByName.Add(name, block = new Block(name));
                return block;
            }
            void AddAttributeDefinition(Block block, Record r)
            {
                var tag = r.String(2) ?? "";
                block._AttributeDefinitions[tag] = new AttributeDefinition
                {
                    Tag = tag,
                    Position = r.Vector(10),
                    Height = r.Double(40),
                    Rotation = r.Double(50),
                };
            }

            string section = null;
            Block currentBlock = null;
            foreach (var r in ReadRecords(file))
            {
                if (r.Type == "SECTION")
                    section = r.String(2);
                else if (r.Type == "ENDSEC")
                    section = null;
                else if (r.Type == "EOF")
                    break;
                else if (section == "TABLES" && r.Type == "LAYER")
                {
                    var name = r.String(2) ?? "0";
                    // A negative colour marks a layer that is off; the colour is its absolute value.
                    layers[name] = new Layer(name) { Color = r.Color(7), Lineweight = (Lineweight)r.Int(370, (int)Lineweight.Default) };
                }
                else if (section == "BLOCKS")
                {
                    // Only the names, record handles and ATTDEFs of blocks are read here. netDxf
                    // also reads the entities inside each block.
                    if (r.Type == "BLOCK")
                    {
                        currentBlock = BlockNamed(r.String(2) ?? "");
                        if (r.String(330) != null)
                            blocksByRecord[r.String(330)] = currentBlock;
                    }
                    else if (r.Type == "ENDBLK")
                        currentBlock = null;
                    else if (r.Type == "ATTDEF" && currentBlock != null)
                        AddAttributeDefinition(currentBlock, r);
                }
                else if (section == "ENTITIES")
                {
                    EntityObject entity = null;
                    // Entity types not listed below are skipped without error, while netDxf reads
                    // them into their own collections.
                    switch (r.Type)
                    {
                        case "LINE":
                            doc._Lines.Add((Line)(entity = new Line { StartPoint = r.Vector(10), EndPoint = r.Vector(11), Thickness = r.Double(39) }));
                            break;
                        case "LWPOLYLINE":
                            var vertexes = new List<LwPolylineVertex>();
                            foreach (var p in r.Pairs)
                                if (p.Key == 10)
                                    vertexes.Add(new LwPolylineVertex(ParseDouble(p.Value), 0));
                                else if (p.Key == 20 && vertexes.Count > 0)
                                    vertexes[vertexes.Count - 1] = new LwPolylineVertex(vertexes[vertexes.Count - 1].Position.X, ParseDouble(p.Value));
                            doc._LwPolylines.Add((LwPolyline)(entity = new LwPolyline(vertexes, (r.Int(70, 0) & 1) != 0) { Thickness = r.Double(39) }));
                            break;
                        case "ARC":
                            doc._Arcs.Add((Arc)(entity = new Arc { Center = r.Vector(10), Radius = r.Double(40), StartAngle = r.Double(50), EndAngle = r.Double(51), Thickness = r.Double(39) }));
                            break;
                        case "CIRCLE":
                            doc._Circles.Add((Circle)(entity = new Circle { Center = r.Vector(10), Radius = r.Double(40), Thickness = r.Double(39) }));
                            break;
                        case "TEXT":
                            doc._Texts.Add((Text)(entity = new Text { Value = r.String(1) ?? "", Position = r.Vector(10), Height = r.Double(40), Rotation = r.Double(50) }));
                            break;
                        case "IMAGE":
                            // The U and V vectors are the size of one pixel; 13/23 the size in pixels.
                            Vector3 u = r.Vector(11), v = r.Vector(12);
                            var image = new Image
                            {
                                Position = r.Vector(10),
                                Width = Math.Sqrt(u.X * u.X + u.Y * u.Y + u.Z * u.Z) * r.Double(13),
                                Height = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z) * r.Double(23),
                            };
                            imageDefinitionHandles.Add((image, r.String(340)));
                            doc._Images.Add((Image)(entity = image));
                            break;
                        case "ATTDEF":
                            AddAttributeDefinition(BlockNamed(r.Int(67, 0) == 1 ? "*Paper_Space" : "*Model_Space"), r);
                            break;
                    }
                    if (entity != null)
                    {
                        entity.Layer = LayerOf(r);
                        entity.Color = r.Color(256);
                    }
                }
                else if (section == "OBJECTS")
                {
                    if (r.Type == "IMAGEDEF" && r.String(5) != null)
                        imageDefinitions[r.String(5)] = new ImageDefinition(r.String(1) ?? "");
                    else if (r.Type == "LAYOUT")
                    {
                        // The name and the block record follow the AcDbLayout subclass marker.
                        int marker = r.Pairs.FindIndex(p => p.Key == 100 && p.Value == "AcDbLayout");
                        var layoutPairs = r.Pairs.Skip(marker + 1).ToList();
                        var layout = new Layout(layoutPairs.FirstOrDefault(p => p.Key == 1).Value ?? "");
                        var record = layoutPairs.FirstOrDefault(p => p.Key == 330).Value;
                        layoutBlockRecords.Add((layout, record));
                        doc._Layouts.Add(layout);
                    }
                }
            }

            foreach (var (image, handle) in imageDefinitionHandles)
                image.Definition = handle != null && imageDefinitions.TryGetValue(handle, out var definition) ? definition : new ImageDefinition("");
            foreach (var (layout, record) in layoutBlockRecords)
                layout.AssociatedBlock = record != null && blocksByRecord.TryGetValue(record, out var block) ? block : null;
            // A drawing without LAYOUT objects (as older versions write) still has its model space.
            if (!doc._Layouts.Any(l => String.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase)))
                doc._Layouts.Insert(0, new Layout("Model") { AssociatedBlock = blocksByName.TryGetValue("*Model_Space", out var model) ? model : null });
            return doc;
        }

        public void Save(string file)
        {
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                Save(stream, false);
        }

        /// <summary>
        /// Writes an ASCII DXF (UTF-8, as from AutoCAD 2007 on) and leaves the stream open.
        /// </summary>
        public void Save(Stream stream, bool isBinary)
        {
            // netDxf writes binary DXF when isBinary is set, while this stub throws
            // NotSupportedException.
            if (isBinary)
                throw new NotSupportedException("Binary DXF is not supported");
            var layers = new List<Layer> { new Layer("0") };
            foreach (var pl in _LwPolylines)
                if (!layers.Any(l => String.Equals(l.Name, pl.Layer.Name, StringComparison.OrdinalIgnoreCase)))
                    layers.Add(pl.Layer);
            // Only the linetypes of the layers being written go into the table. netDxf's document
            // always holds the ByLayer, ByBlock and Continuous linetypes as well.
            var linetypes = layers.Select(l => l.Linetype).Distinct().ToList();

            using (var w = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { NewLine = "\r\n" })
            {
                void Pair(int code, object value)
                {
                    w.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
                    w.WriteLine(value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                void WriteColor(AciColor c)
                {
                    Pair(62, c.Index);
                    if (c.UseTrueColor)
                        Pair(420, (c.R << 16) | (c.G << 8) | c.B);
                }

                // The output holds only a HEADER with $ACADVER, the LTYPE and LAYER tables and the
                // LWPOLYLINE entities, with no handles, no BLOCK_RECORD table and no BLOCKS or
                // OBJECTS section. netDxf writes all of these, along with every other entity type
                // the document holds.
                Pair(0, "SECTION"); Pair(2, "HEADER");
                // The version is always AC1021 here, while netDxf writes the version set in the
                // document's DrawingVariables.AcadVer.
                Pair(9, "$ACADVER"); Pair(1, "AC1021");
                Pair(0, "ENDSEC");

                Pair(0, "SECTION"); Pair(2, "TABLES");
                Pair(0, "TABLE"); Pair(2, "LTYPE"); Pair(70, linetypes.Count);
                foreach (var lt in linetypes)
                {
                    Pair(0, "LTYPE"); Pair(100, "AcDbSymbolTableRecord"); Pair(100, "AcDbLinetypeTableRecord");
                    Pair(2, lt.Name); Pair(70, 0); Pair(3, lt.Description); Pair(72, 65); Pair(73, 0); Pair(40, 0.0);
                }
                Pair(0, "ENDTAB");
                Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(70, layers.Count);
                foreach (var l in layers)
                {
                    Pair(0, "LAYER"); Pair(100, "AcDbSymbolTableRecord"); Pair(100, "AcDbLayerTableRecord");
                    Pair(2, l.Name); Pair(70, 0);
                    WriteColor(l.Color);
                    Pair(6, l.Linetype.Name); Pair(370, (int)l.Lineweight);
                }
                Pair(0, "ENDTAB");
                Pair(0, "ENDSEC");

                Pair(0, "SECTION"); Pair(2, "ENTITIES");
                foreach (var pl in _LwPolylines)
                {
                    Pair(0, "LWPOLYLINE"); Pair(100, "AcDbEntity"); Pair(8, pl.Layer.Name);
                    if (!pl.Color.IsByLayer)
                        WriteColor(pl.Color);
                    Pair(100, "AcDbPolyline"); Pair(90, pl.Vertexes.Count); Pair(70, pl.IsClosed ? 1 : 0);
                    if (pl.Thickness != 0)
                        Pair(39, pl.Thickness);
                    foreach (var v in pl.Vertexes)
                    {
                        Pair(10, v.Position.X); Pair(20, v.Position.Y);
                    }
                }
                Pair(0, "ENDSEC");
                Pair(0, "EOF");
            }
        }

        static double ParseDouble(string s) => Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// One DXF object: the value of its group code 0 and its other group code/value pairs, with
        /// the application groups (102 {...}) left out.
        /// </summary>
        class Record
        {
            public readonly string Type;
            public readonly List<KeyValuePair<int, string>> Pairs = new List<KeyValuePair<int, string>>();

            public Record(string type)
            {
                Type = type;
            }

            public string String(int code) => Pairs.FirstOrDefault(p => p.Key == code).Value;
            public double Double(int code) => String(code) is string s ? ParseDouble(s) : 0.0;
            public int Int(int code, int defaultValue) => String(code) is string s ? Int32.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture) : defaultValue;
            public Vector3 Vector(int code) => new Vector3(Double(code), Double(code + 10), Double(code + 20));

            public AciColor Color(int defaultIndex)
            {
                var index = (short)Math.Abs(Int(62, defaultIndex));
                var trueColor = String(420);
                return trueColor == null ? new AciColor(index) : new AciColor(Int32.Parse(trueColor, CultureInfo.InvariantCulture), index);
            }
        }

        static IEnumerable<Record> ReadRecords(string file)
        {
            var lines = Decode(File.ReadAllBytes(file)).Split('\n');
            var records = new List<Record>();
            Record current = null;
            bool inApplicationGroup = false;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // A binary DXF, which netDxf can read, fails here with InvalidDataException,
                // because its first line is not a group code.
                if (!Int32.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new InvalidDataException($"{file} is not an ASCII DXF file: line {i + 1} is no group code");
                var value = lines[i + 1].TrimEnd('\r');
                // Text values keep their spaces; all others are trimmed.
                if (code != 1)
                    value = value.Trim();
                if (code == 999)
                    continue;
                if (current == null && !(code == 0 && value == "SECTION"))
                    throw new InvalidDataException($"{file} is not an ASCII DXF file: it does not start with a SECTION");
                if (code == 0)
                {
                    records.Add(current = new Record(value));
                    inApplicationGroup = false;
                }
                else if (code == 102)
                    inApplicationGroup = value.StartsWith("{");
                else if (!inApplicationGroup)
                    current.Pairs.Add(new KeyValuePair<int, string>(code, value));
            }
            if (records.Count == 0)
                throw new InvalidDataException($"{file} is not an ASCII DXF file: it is empty");
            return records;
        }

        /// <summary>
        /// UTF-8 (AutoCAD 2007 on); otherwise the code page of the header's $DWGCODEPAGE.
        /// </summary>
        static string Decode(byte[] bytes)
        {
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                var latin1 = Encoding.GetEncoding(28591).GetString(bytes);
                var m = Regex.Match(latin1, @"\$DWGCODEPAGE\s*\n\s*3\s*\n\s*ANSI_(\d+)");
                try
                {
                    return m.Success ? Encoding.GetEncoding(Int32.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).GetString(bytes) : latin1;
                }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException)
                {
                    return latin1;
                }
            }
        }
    }
}
