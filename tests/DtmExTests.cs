/*
 * Round-trips small depth files through the FenneMex.DtmEx Document and the FenneMex.Dtm reader.
 * Each test instance works in its own temporary folder, which the constructor creates and Dispose
 * deletes. Create writes a file of 8 x 8-cell areas whose LAVd values come from a function, and
 * Depths reads one area's 64 LAVd values back. The tests cover reading and writing, point lookups,
 * diff and add merges through a zip archive, and the refusal of missing or foreign files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FenneMex.DtmEx;
using Xunit;
using Point = System.Drawing.Point;
using WPoint = System.Windows.Point;

namespace Tests
{
    public class DtmExTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each instance gives every test its own folder, so files written by one
        /// test never meet another's.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "DtmExTests" + Guid.NewGuid().ToString("N"));
        // Areas of 8 x 8 cells of 0.5 m, so an area covers 4 m.
        private static DocumentSettings NewSettings() => new DocumentSettings(8, 0.5, new[] { SectionName.MUNi, SectionName.LAVd });

        public DtmExTests() { Directory.CreateDirectory(_Dir); }
        public void Dispose() { Directory.Delete(_Dir, true); }

        /// <summary>
        /// A new file with one area per (x, y, values): LAVd cell i holds values(i).
        /// </summary>
        private string Create(string name, params (int X, int Y, Func<int, double> Values)[] areas)
        {
            string path = Path.Combine(_Dir, name);
            using (var doc = new Document(path, DocumentMode.WRITEONLY, NewSettings()))
            {
                foreach (var a in areas)
                {
                    Area area = doc.AddEmptyArea(new Point(a.X, a.Y), DateTimeOffset.FromUnixTimeSeconds(1000), 0, 0);
                    // Values is called with cell indexes 0 to 63, the 64 cells of one area; for
                    // example, i => -10 + i gives -10 up to 53.
                    double[] v = Enumerable.Range(0, 64).Select(a.Values).ToArray();
                    area.SetContent(SectionName.LAVd, v, 0, v.Length);
                }
                doc.Flush();
            }
            return path;
        }

        private static double[] Depths(Document doc, int x, int y)
        {
            var v = new double[64];
            // The key is a grid position counted in cells, so the area beside the one at 0 sits at
            // x 8, not at x 1.
            doc.AreasByPositionGrid[new Point(x, y)].GetContent(SectionName.LAVd, v, 0, v.Length);
            return v;
        }

        [Fact]
        public void WrittenFile_IsReadByDtmExAndDtm_AndBack()
        {
            // Two areas side by side: grid (0, 0) covers 0 to 4 m east, and grid (8, 0) covers 4
            // to 8 m.
            string path = Create("a.dtm", (0, 0, i => -10 + i), (8, 0, i => -20 + i));
            using (var doc = new Document(path, DocumentMode.READWRITE))
            {
                // MUNi cell x 1, y 2 of the second area is index 2 * 8 + 1 = 17. Disposing the
                // READWRITE document must keep the value 7, since the Dtm reader later finds
                // NUM[17] equal to 7.
                doc.AreasByPositionGrid[new Point(8, 0)].SetContentXY(SectionName.MUNi, 1, 2, 7);
            }
            using (var doc = new Document(path, DocumentMode.READONLY))
            {
                Assert.Equal(2, doc.Areas.Count);
                Assert.Equal(Enumerable.Range(0, 64).Select(i => -10.0 + i), Depths(doc, 0, 0));
                // Cell (9, 2) has its centre at (4.75, 1.25): x 1, y 2 in the area at grid (8, 0).
                Assert.Equal((8, 1, 0.0), doc.Settings.CoordinateToGridAndIndex(4.75));
                // Cell index 17 of the second area holds -20 + 17 = -3.
                Assert.Equal(-20 + 17, doc.GetDepthAt(new WPoint(4.75, 1.25)));
                // 40 m east lies beyond both areas, so there is no depth and the result is NaN.
                Assert.True(double.IsNaN(doc.GetDepthAt(new WPoint(40, 1))));
                // West of every area: the cell lies in the area at grid -8, not in the one at 0.
                Assert.True(double.IsNaN(doc.GetDepthAt(new WPoint(-0.3, 1.25))));
            }

            // The other reader must see the same grid, values and MUNi count (as NUM), and its
            // Store output must read back through DtmEx with nothing lost.
            var dtm = FenneMex.Dtm.Document.Load(path);
            Assert.Equal(0.5, dtm.Grid);
            var second = dtm.Areas.Single(a => a.Xgrid == 8 && a.Ygrid == 0);
            Assert.Equal(Enumerable.Range(0, 64).Select(i => -20.0 + i), second.VAL);
            Assert.Equal(7, second.NUM[17]);

            string back = Path.Combine(_Dir, "back.dtm");
            dtm.Store(back);
            using (var doc = new Document(back, DocumentMode.READONLY))
            {
                Assert.Equal(2, doc.Areas.Count);
                Assert.Equal(-3, doc.GetDepthAt(new WPoint(4.75, 1.25)));
                Assert.Equal(7, doc.AreasByPositionGrid[new Point(8, 0)].GetContentXY<int>(SectionName.MUNi, 1, 2));
            }
        }

        [Fact]
        public void DiffAndAddedDocuments_ChangeTheCellsTheirRulesSay()
        {
            string basePath = Create("base.dtm", (0, 0, i => -10 + i));
            // Cell 0 has no value, cell 1 is deeper and cell 2 shallower than the base.
            string diff = Create("diff.dtm", (0, 0, i => i == 1 ? -100 : i == 2 ? 5 : double.NaN), (8, 8, i => -1));
            string zip = Path.Combine(_Dir, "diff.zip");
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                za.CreateEntryFromFile(diff, "diff.dtm");
            }
            Assert.Equal(0.5, DocumentSettings.LoadFromFirstEntryInZip(zip).Grid);
            // The first rectangle, for area (0, 0), is skipped; area (8, 8) spans 8 * 0.5 = 4 m
            // from 4 m on both axes, hence Rect(4, 4, 4, 4).
            Assert.Equal(new[] { new System.Windows.Rect(4, 4, 4, 4) }, Document.AutoLoadAreaBoundingRectangles(zip).Skip(1));

            // ApplyDiff with NONE copies the diff's cells, NaN included. OVERWRITE keeps the
            // base's -10 where the diff has NaN. DEEPEST keeps the base's -8 over the diff's
            // shallower 5 in cell 2.
            var cases = new (Action<Document> Apply, double[] Expected)[]
            {
                (d => { using (var x = Document.OpenMemoryCacheFromZipReadOnly(zip)) d.ApplyDiff(x, MergeOptions.NONE); }, new[] { double.NaN, -100, 5 }),
                (d => { using (var x = Document.AutoLoadReadOnly(zip)) d.AddDocument(x, AddOptions.OVERWRITE); }, new[] { -10.0, -100, 5 }),
                (d => { using (var x = Document.AutoLoadReadOnly(diff)) d.AddDocument(x, AddOptions.DEEPEST); }, new[] { -10.0, -100, -8 }),
            };
            foreach (var c in cases)
            {
                string path = Path.Combine(_Dir, Guid.NewGuid() + ".dtm");
                // Each case starts from its own copy of the base file, so one merge cannot carry
                // into the next.
                File.Copy(basePath, path);
                using (var doc = new Document(path, DocumentMode.READWRITE))
                {
                    c.Apply(doc);
                }
                using (var doc = new Document(path, DocumentMode.READONLY))
                {
                    Assert.Equal(c.Expected, Depths(doc, 0, 0).Take(3));
                    // Area (8, 8) exists only in the diff, so every way of merging must add it;
                    // all its cells, the last included, are -1.
                    Assert.Equal(-1, Depths(doc, 8, 8)[63]);
                    // ZMin must follow the merged cells: -100 from cell 1 is the deepest value in
                    // every case.
                    Assert.Equal(-100, doc.AreasByPositionGrid[new Point(0, 0)].ZMin);
                }
            }
        }

        [Fact]
        public void MissingFileAndWrongMagic_AreRefused()
        {
            Assert.Throws<FileNotFoundException>(() => new Document(Path.Combine(_Dir, "none.dtm"), DocumentMode.READONLY));
            string wrong = Path.Combine(_Dir, "wrong.dtm");
            // The text is not a valid file, so opening it read-write or loading its settings must
            // throw ApplicationException.
            File.WriteAllText(wrong, "PDS2001 DTM but not one at all");
            Assert.Throws<ApplicationException>(() => new Document(wrong, DocumentMode.READWRITE));
            Assert.Throws<ApplicationException>(() => DocumentSettings.LoadFromFile(wrong));
        }
    }
}
