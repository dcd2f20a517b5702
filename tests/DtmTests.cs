/*
 * Round-trip tests for the DTM Document reader and writer. WriteDtm builds a file byte by byte
 * from nested named sections, Document.Load reads it, and Store writes it out again.
 * AssertSameAreas then compares grid, area width, area positions and the VAL, NUM and SDV arrays.
 * The same files also drive tests of truncation, cropping, splitting into connected parts,
 * merging, rescaling, CSV, SVG and bitmap export, INI colour tables, and the Matrix and
 * DocumentLive readers. xUnit builds one instance per test, so each test gets a new temporary
 * directory, and Dispose deletes it with all its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using FenneMex.Dtm;
using SharpCompress.Archives;
using Xunit;
using Point = System.Windows.Point;

namespace Tests
{
    public class DtmTests : IDisposable
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "DtmTests" + Guid.NewGuid().ToString("N"));

        public DtmTests() => Directory.CreateDirectory(_Dir);

        public void Dispose() => Directory.Delete(_Dir, true);

        private string Tmp(string name) => Path.Combine(_Dir, name);

        // A DTM file written byte by byte: the magic, an rtta settings container, one aera
        // container per area, the d3ni area list and its closing d3ni header.
        private static byte[] Sec(string name, byte[] payload) =>
            Encoding.ASCII.GetBytes(name).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();

        /// <summary>
        /// Joins the arrays in the order given; with Sec, a container's payload is just its child
        /// sections laid end to end.
        /// </summary>
        private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        private static byte[] Doubles(IEnumerable<double> v) => v.SelectMany(BitConverter.GetBytes).ToArray();

        private static byte[] Ints(IEnumerable<int> v) => v.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>Area (x, y) in grid indices; cell i has depth f(x, y, i), NaN for none.</summary>
        private static string WriteDtm(string path, double grid, int width, Func<int, int, int, double> f, params (int X, int Y)[] areas)
        {
            // The fixed 12-byte magic, its trailing NUL included, comes first.
            var bytes = new List<byte[]> { Encoding.ASCII.GetBytes("PDS2000 DTM\0") };
            // Settings container: zisc holds the cell size as a double, zisa the area width in
            // cells as an int, and sdib the three per-cell section names written back to back.
            bytes.Add(Sec("rtta", Cat(Sec("zisc", Doubles(new[] { grid })), Sec("zisa", Ints(new[] { width })),
                Sec("sdib", Encoding.ASCII.GetBytes("MUNiLAVdVDSd")))));
            // Area-list entries are gathered here and written only after every area container.
            var info = new List<byte[]>();
            foreach (var (x, y) in areas)
            {
                // One value per cell, width * width of them, x varying fastest: with width 16 that
                // is 256 values, and cell i sits at row i / 16, column i % 16, as the CSV rows for
                // cells 0 and 2 show.
                var val = Enumerable.Range(0, width * width).Select(i => f(x, y, i)).ToArray();
                // Each area holds its own rtta with wrlb set to the y index and lclb to the x
                // index, then MUNi counts (0 where the depth is NaN, 3 otherwise), LAVd depths and
                // a constant 0.25 in VDSd.
                bytes.Add(Sec("aera", Cat(Sec("rtta", Cat(Sec("wrlb", Ints(new[] { y })), Sec("lclb", Ints(new[] { x })))),
                    Sec("MUNi", Ints(val.Select(v => double.IsNaN(v) ? 0 : 3))), Sec("LAVd", Doubles(val)),
                    Sec("VDSd", Doubles(val.Select(v => 0.25))))));
                // Each entry is 32 bytes: six ints (y, x, two zeros, the timestamp read back as
                // Info.TimestampUnix, a zero) and two floats.
                info.Add(Cat(Ints(new[] { y, x, 0, 0, 1700000000, 0 }), BitConverter.GetBytes(-9f), BitConverter.GetBytes(0f)));
            }
            bytes.Add(Encoding.ASCII.GetBytes("d3ni"));
            // The list header's length is 32 per entry plus 9, so 73 for two areas; the closing
            // header after the entries carries 72.
            bytes.Add(BitConverter.GetBytes(32 * areas.Length + 9));
            bytes.AddRange(info);
            bytes.Add(Encoding.ASCII.GetBytes("d3ni"));
            bytes.Add(BitConverter.GetBytes(32 * areas.Length + 8));
            File.WriteAllBytes(path, Cat(bytes.ToArray()));
            return path;
        }

        /// <summary>
        /// Depth falls with x, y and cell index, so the first cell of any block is its shallowest:
        /// area (16, 0), cell 17 gives -1 - 16 - 0.17 = -17.17.
        /// </summary>
        private static double Depth(int x, int y, int i) => -1 - x - y - 0.01 * i;

        /// <summary>
        /// Two 16 x 16 areas side by side at x indices 0 and 16: 32 x 16 cells, or 16 x 8 in
        /// coordinates with cells of 0.5.
        /// </summary>
        private string TwoAreas(string name = "two.dtm") => WriteDtm(Tmp(name), 0.5, 16, Depth, (0, 0), (16, 0));

        /// <summary>
        /// Areas are compared by list position, so both documents must keep them in the same order.
        /// </summary>
        private static void AssertSameAreas(Document expected, Document actual)
        {
            Assert.Equal(expected.Grid, actual.Grid);
            Assert.Equal(expected.AreaWidth, actual.AreaWidth);
            Assert.Equal(expected.Areas.Select(a => (a.Xgrid, a.Ygrid)), actual.Areas.Select(a => (a.Xgrid, a.Ygrid)));
            for (int i = 0; i < expected.Areas.Count; i++)
            {
                Assert.Equal(expected.Areas[i].VAL, actual.Areas[i].VAL);
                Assert.Equal(expected.Areas[i].NUM, actual.Areas[i].NUM);
                Assert.Equal(expected.Areas[i].SDV, actual.Areas[i].SDV);
            }
        }

        [Fact]
        public void StoredDocumentLoadsBackEqual_FromFileZipAndArchive()
        {
            var doc = Document.Load(TwoAreas());
            Assert.Equal(2, doc.Areas.Count);
            // [1, 1] is row 1, column 1, i.e. cell 17 of the area at x 16.
            Assert.Equal(-1 - 16 - 0.01 * 17, doc.Areas[1][1, 1], 9);
            Assert.Equal(1700000000u, doc.Areas[1].Info.TimestampUnix);

            doc.Store(Tmp("stored.dtm"));
            var back = Document.Load(Tmp("stored.dtm"));
            AssertSameAreas(doc, back);
            // Store records each area's depth range in the area list.
            Assert.Equal(-1 - 16 - 0.01 * 255, back.Areas[1].Info.ZMin, 4);
            var text = new StringWriter();
            back.ToTextWriter(text);
            Assert.Contains("d3ni: LAST", text.ToString());

            // An unrelated entry comes first and the DTM sits in a subfolder with an upper-case
            // extension; AutoLoad still has to find it.
            using (var zip = ZipFile.Open(Tmp("a.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("readme.txt");
                zip.CreateEntryFromFile(Tmp("stored.dtm"), "b/stored.DTM");
            }
            AssertSameAreas(doc, Document.AutoLoad(Tmp("a.zip")));
            using (var archive = ArchiveFactory.Open(Tmp("a.zip")))
                AssertSameAreas(doc, Document.Load(archive.Entries.First(e => e.Key.EndsWith("DTM"))));
            // An archive holding no DTM entry makes AutoLoad throw.
            using (var zip = ZipFile.Open(Tmp("none.zip"), ZipArchiveMode.Create))
                zip.CreateEntry("readme.txt");
            Assert.Throws<ApplicationException>(() => Document.AutoLoad(Tmp("none.zip")));
        }

        [Fact]
        public void TruncatedFileIsRefused()
        {
            var bytes = File.ReadAllBytes(TwoAreas());
            // The d3ni list at the end takes 80 bytes (two 8-byte headers, two 32-byte entries),
            // so cutting the last 40 lands inside the entries; the half-length cut must fail as
            // well.
            foreach (var length in new[] { bytes.Length / 2, bytes.Length - 40 })
            {
                File.WriteAllBytes(Tmp("cut.dtm"), bytes.Take(length).ToArray());
                Assert.Throws<ApplicationException>(() => Document.Load(Tmp("cut.dtm")));
            }
        }

        [Fact]
        public void CropSplitMergeAndRescale_GiveStorableDocuments()
        {
            var doc = Document.Load(TwoAreas());
            // Index bounds count cells (two areas of 16 make 32 across); coordinates use 0.5 per
            // cell, so the second area starts at x 8.
            Assert.Equal(new System.Drawing.Rectangle(0, 0, 32, 16), doc.GetIndexBounds());
            Assert.Equal(new Rect(0, 0, 16, 8), doc.GetBounds());
            Assert.Equal(new Rect(8, 0, 8, 8), doc.RectOfArea(doc.Areas[1]));

            // x 9 to 11 lies wholly in the second area (x 8 to 16), so only that area survives.
            var cropped = doc.Crop(new Rect(9, 1, 2, 2));
            Assert.Equal(16, Assert.Single(cropped.Areas).Xgrid);
            cropped.Store(Tmp("cropped.dtm"));
            AssertSameAreas(cropped, Document.Load(Tmp("cropped.dtm")));

            // Areas that touch, even at a corner, stay together; an all-NaN area joins nothing.
            var far = Document.Load(WriteDtm(Tmp("far.dtm"), 0.5, 16, (x, y, i) => x == 16 ? double.NaN : Depth(x, y, i), (0, 0), (16, 0), (32, 0), (48, 16)));
            // The empty area at x 16 separates (0, 0) from (32, 0), giving a one-area part; (32,
            // 0) and (48, 16) meet only at the corner (48, 16) and form the two-area part.
            var parts = far.GetDisconnectedAreas();
            Assert.Equal(new[] { 1, 2 }, parts.Select(p => p.Areas.Count).OrderBy(n => n));
            parts[0].Store(Tmp("part.dtm"));
            AssertSameAreas(parts[0], Document.Load(Tmp("part.dtm")));

            var other = Document.Load(WriteDtm(Tmp("other.dtm"), 0.5, 16, (x, y, i) => i == 0 ? -50 : double.NaN, (16, 0), (0, 16)));
            // Only cell 0 of each incoming area holds -50. With Math.Max, the existing -17 in area
            // (16, 0) wins, and area (0, 16) is new, making three.
            doc.Merge(other, (o, n) => Math.Max(o, n));
            Assert.Equal(3, doc.Areas.Count);
            Assert.Equal(-17, doc.Areas[1].VAL[0]);
            // Without a combine function the incoming -50 replaces -17, while cell 1, NaN in the
            // incoming area, keeps its -17.01.
            doc.Merge(other);
            Assert.Equal(-50, doc.Areas[1].VAL[0]);
            Assert.Equal(-1 - 16 - 0.01, doc.Areas[1].VAL[1], 9);
            // An added area without VDSd leaves it out of the stored file, which DtmEx reads back.
            var noSdv = Document.Load(WriteDtm(Tmp("nosdv.dtm"), 0.5, 16, Depth, (48, 0)));
            noSdv.Areas[0].SDV = null;
            doc.Merge(noSdv);
            doc.Store(Tmp("merged.dtm"));
            // Area x 48 starts at coordinate 24; (24.75 - 24) / 0.5 = 1.5 gives column 1, row 0,
            // hence cell 1.
            using (var ex = new FenneMex.DtmEx.Document(Tmp("merged.dtm"), FenneMex.DtmEx.DocumentMode.READONLY))
                Assert.Equal(Depth(48, 0, 1), ex.GetDepthAt(new Point(24.75, 0.25)));

            // Coarsening keeps the shallowest of the 2 x 2 cells that fall into one new cell.
            var coarse = Document.Load(TwoAreas("c.dtm")).Rescale(1.0, 16);
            // Cells of 1.0 with width 16 span 16 units, both fine areas at once. Coarse cell 0
            // takes fine cells 0, 1, 16 and 17 of area (0, 0), the shallowest being -1.
            Assert.Equal(1.0, coarse.Grid);
            var area = Assert.Single(coarse.Areas);
            Assert.Equal(-1.0, area.VAL[0], 9);
            // Coarse column 8 is fine column 16, cell 0 of area (16, 0), depth -17; coarse row 8
            // would need fine rows 16 and up, which no area has.
            Assert.Equal(-17.0, area.VAL[8], 9);
            Assert.True(double.IsNaN(area.VAL[16 * 8]));
            coarse.Store(Tmp("coarse.dtm"));
            AssertSameAreas(coarse, Document.Load(Tmp("coarse.dtm")));
            // Each coarse cell fills a 2 x 2 block again, so fine cell 17 gets coarse cell 0, -1.
            var fine = coarse.Rescale(0.5, 16);
            Assert.Equal(2, fine.Areas.Count);
            Assert.Equal(-1.0, fine.Areas[0].VAL[17], 9);
            // A coarser document without NUM and SDV merges into a finer one.
            coarse.Areas[0].NUM = null;
            coarse.Areas[0].SDV = null;
            var merged = Document.Load(TwoAreas("f.dtm"));
            // Fine cell 17 held -1.17 and takes the coarse -1, so merging resamples across cell
            // sizes.
            merged.Merge(coarse);
            Assert.Equal(-1.0, merged.Areas[0].VAL[17], 9);
            // Another area width keeps the cells where the document's width puts them.
            var wide = Document.Load(TwoAreas("w.dtm")).Rescale(1.0, 32);
            // With width 32 one coarse area covers 32 units instead of 16, yet the reloaded depth
            // matrix must match the width-16 result cell for cell.
            wide.Store(Tmp("wide.dtm"));
            Assert.Equal(coarse.ExportDepthMatrix(), Document.Load(Tmp("wide.dtm")).ExportDepthMatrix());
            // An area west of the origin goes into the coarse area below zero.
            var westCoarse = Document.Load(WriteDtm(Tmp("west.dtm"), 0.5, 16, Depth, (-16, 0), (0, 0))).Rescale(1.0, 16);
            // The fine area at x -16 spans coordinates -8 to 0, coarse cells -8 to -1, which fall
            // in the coarse area from -16, at column 8.
            Assert.Equal(new[] { -16, 0 }, westCoarse.Areas.Select(a => a.Xgrid));
            Assert.Equal(Depth(-16, 0, 0), westCoarse.Areas[0].VAL[8], 9);
            Assert.Throws<ApplicationException>(() => coarse.Rescale(0.3, 16));
        }

        [Fact]
        public void ExportsCsvSvgAndPng()
        {
            // Cell 1 of each area is NaN, every other cell -12.34; with cells of 2.5 each diagonal
            // area spans 40 units, giving 80 x 80 bounds.
            var doc = Document.Load(WriteDtm(Tmp("e.dtm"), 2.5, 16, (x, y, i) => i == 1 ? double.NaN : -12.34, (0, 0), (16, 16)));
            doc.ExportCsv(Tmp("e.csv"));
            var csv = File.ReadAllLines(Tmp("e.csv"));
            Assert.Equal("X,Y,VAL,NUM,SDV", csv[0]);
            // Header plus 255 rows per area, the NaN cell left out of 256.
            Assert.Equal(1 + 2 * 255, csv.Length);
            // Rows give cell centres: cell 0 at 2.5 / 2 = 1.25, then cell 2 at 2 * 2.5 + 1.25 =
            // 6.25, since cell 1 is skipped.
            Assert.Equal("1.25,1.25,-12.34,3.00,0.25", csv[1]);
            Assert.Equal("6.25,1.25,-12.34,3.00,0.25", csv[2]);

            doc.ExportSvg(Tmp("e.svg"), Document.ExportOption.EFFECT_3D);
            var svg = XDocument.Load(XmlReader.Create(Tmp("e.svg"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
            XNamespace ns = "http://www.w3.org/2000/svg";
            // The view box is the document's bounds, its Y mirrored for the flipped group.
            Assert.Equal("0.00 -80.00 80.00 80.00", svg.Root.Attribute("viewBox").Value);
            var group = svg.Root.Element(ns + "g");
            Assert.Equal("scale(1, -1)", group.Attribute("transform").Value);
            var image = group.Element(ns + "image");
            Assert.Equal("80.00", image.Attribute("width").Value);
            Assert.StartsWith("data:image/png;base64,", image.Attribute("{http://www.w3.org/1999/xlink}href").Value);
            // Labels show the depth without sign or fraction: -12.34 gives 12.
            var digits = group.Elements(ns + "g").First(g => (string)g.Attribute("class") == "digitsBig").Elements(ns + "text").ToList();
            Assert.Equal(25, digits.Count);
            Assert.All(digits, t => Assert.Equal("12", t.Value));
            // Labels mirror themselves back inside the flipped group, so they read upright.
            Assert.Equal("scale(1, -1)", digits[0].Attribute("transform").Value);
            Assert.Equal("-7.60", digits[0].Attribute("y").Value);
            Assert.Contains(".digitsBig { font-size: 6px; }", svg.Root.Element(ns + "style").Value);

            // A ratio of 1 is one pixel per cell; the areas sit on a 2 x 2 grid of areas, 32 cells
            // across.
            var (bitmap, ratio) = doc.ExportDrawingBitmap(Document.ExportOption.FLIP_Y);
            using (bitmap)
            {
                Assert.Equal(1, ratio);
                Assert.Equal(32, bitmap.Width);
                var expected = doc.ColorTable.ColorOfZ(-12.34).ToArgb();
                // FLIP_Y puts the first grid row at the bottom of the image.
                Assert.Equal(expected, bitmap.GetPixel(0, 31).ToArgb());
                // Cell 1 of the first row is NaN and pixel (0, 0) lies in the quarter without an
                // area, so both are transparent; (31, 0) is the last cell of area (16, 16), moved
                // to the top by the flip.
                Assert.Equal(0, bitmap.GetPixel(1, 31).A);
                Assert.Equal(0, bitmap.GetPixel(0, 0).A);
                Assert.Equal(expected, bitmap.GetPixel(31, 0).ToArgb());
            }
            doc.ExportPng(Tmp("e.png"));
            using (var png = new System.Drawing.Bitmap(Tmp("e.png")))
                Assert.Equal(32, png.Height);
        }

        [Fact]
        public void ColorTableFromIniFileColoursDepths()
        {
            File.WriteAllText(Tmp("c.ini"), "; colours\r\n[Colors]\r\n0=0,0,255\r\n1 = 255, 0, 0\r\n[values]\r\n0=-10\r\n1=0\r\n2=5\r\n");
            var table = ColorTable.LoadFile(Tmp("c.ini"));
            // -5 lies halfway between -10 and 0, so blue and red blend halfway: 255 * 0.5 = 127.5
            // comes out as 127.
            Assert.Equal(System.Drawing.Color.FromArgb(127, 0, 127).ToArgb(), table.ColorOfZ(-5).ToArgb());
            // Below the lowest value, -20 takes the first colour; 3, past the last coloured value
            // 0, keeps red.
            Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255).ToArgb(), table.ColorOfZ(-20).ToArgb());
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), table.ColorOfZ(3).ToArgb());
            // An appended section named in upper case adds LowColor, which then colours depths
            // below the lowest value instead of the first colour.
            File.AppendAllText(Tmp("c.ini"), "[COLORS]\r\nLowColor=1,2,3\r\n");
            Assert.Equal(System.Drawing.Color.FromArgb(1, 2, 3).ToArgb(), ColorTable.LoadFile(Tmp("c.ini")).ColorOfZ(-20).ToArgb());
            Assert.Equal(System.Drawing.Color.FromArgb(0, 255, 68).ToArgb(), ColorTable.CreateDefault().ColorOfZ(-1).ToArgb());
        }

        [Fact]
        public void MatrixAndLiveDocumentReadTheAreas()
        {
            // Areas at (16, 16) and (32, 32) touch only at a corner; bounds start at index 16 and
            // run 32 cells each way.
            var path = WriteDtm(Tmp("m.dtm"), 0.5, 16, Depth, (16, 16), (32, 32));
            var doc = Document.Load(path);
            var matrix = new Matrix(doc);
            Assert.Equal(32, matrix.GetLength(0));
            // Indices are [row, column] from the bounds' corner: [19, 18] is row 3, column 2 of
            // area (32, 32); values are floats, hence precision 5.
            Assert.Equal(Depth(32, 32, 3 * 16 + 2), matrix[16 + 3, 16 + 2], 5);
            // Row 0, column 20 is y 16, x 36: the first area ends at x 32 and the second starts at
            // y 32.
            Assert.True(float.IsNaN(matrix[0, 20]));
            Assert.Equal(doc.ExportDepthMatrix(), matrix.ToMatrixOfFloats());
            // Bounds start at 16 * 0.5 = 8: x 8.3 gives (8.3 - 8) / 0.5 = 0.6, column 0, and y 9.1
            // gives 2.2, row 2; that cell's centre is (8.25, 9.25).
            var (inside, indices) = matrix.GetIndices(new Point(8.3, 9.1));
            Assert.True(inside);
            Assert.Equal(new System.Drawing.Point(0, 2), indices);
            Assert.Equal(new Point(8.25, 9.25), matrix.IndicesToCoordinates(indices));
            Assert.False(matrix.GetIndices(new Point(1, 9)).Item1);

            using (var zip = ZipFile.Open(Tmp("m.zip"), ZipArchiveMode.Create))
                zip.CreateEntryFromFile(path, "m.dtm");
            using (var zip = ZipFile.OpenRead(Tmp("m.zip")))
            {
                // 9 to 10 touches only area (16, 16), so the matrix holds just its 16 columns,
                // starting at cell 0.
                var cropped = Matrix.Load(zip.Entries[0], new Rect(9, 9, 1, 1));
                Assert.Equal(16, cropped.GetLength(1));
                Assert.Equal(Depth(16, 16, 0), cropped[0, 0], 5);
            }

            using (var live = new DocumentLive(path))
            {
                Assert.Equal(new Int32Rect(16, 16, 32, 32), live.IndexBounds);
                Assert.Equal(doc.Areas[1].VAL, live.Areas[1].VAL);
                Assert.Equal(0.5, live.Grid);
            }
        }
    }
}
