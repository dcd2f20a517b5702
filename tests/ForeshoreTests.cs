/*
 * Exercises the seabed project model on real temporary folders. Each test builds a project folder
 * with MakeProject, loads it with Project.Load and checks depths through the project indexer. It
 * then drives the operations that change files (saving to and patching from a DTM document,
 * flushing, clipping, clearing) and reloads from disk to see what was kept. The assertions fix the
 * layout: the indexer takes row then column, pixels are 0.1 m apart, tile offsets are metres east
 * and north of the origin in steps of 25, and depths are whole centimetres held in shorts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FenneMex.Dtm;
using FenneMex.DtmEx;
using FenneMex.Foreshore;
using Xunit;
using Point = System.Drawing.Point;
using WPoint = System.Windows.Point;

namespace Tests
{
    public class ForeshoreTests : IDisposable
    {
        /// <summary>
        /// Every test gets its own folder under the system temp path, because xUnit builds a new
        /// instance of the class per test. The constructor creates the folder and Dispose deletes
        /// it recursively, with everything the test wrote.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "ForeshoreTests" + Guid.NewGuid().ToString("N"));
        private const short UNKNOWN = Tile.UNKNOWN_DEPTH;

        public ForeshoreTests() { Directory.CreateDirectory(_Dir); }
        public void Dispose() { Directory.Delete(_Dir, true); }

        /// <summary>
        /// A project folder with origin (2000, 1000) and one tile file per (offset, depth in cm).
        /// </summary>
        private string MakeProject(string name, params (Point Offset, short Depth)[] tiles)
        {
            string dir = Path.Combine(_Dir, name);
            Directory.CreateDirectory(Path.Combine(dir, "SeabedData"));
            // The project text gives northing 1000 and easting 2000, so the origin is (2000, 1000)
            // as an (x, y) point, as the settings test asserts.
            File.WriteAllText(Path.Combine(dir, name + ".shprj"), "[Name]\nTest\n[Northing]\n1000.0\n[Easting]\n2000.0\n");
            foreach (var t in tiles)
            {
                // Each tile is 250 by 250 pixels of 5 bytes. The depth goes into the first two
                // bytes, low byte first, and byte 2 gets 9, which the flush test later checks
                // survives.
                var bytes = new byte[250 * 250 * 5];
                for (int i = 0; i < 250 * 250; i++)
                {
                    bytes[5 * i] = (byte)t.Depth;
                    bytes[5 * i + 1] = (byte)(t.Depth >> 8);
                    bytes[5 * i + 2] = 9;
                }
                File.WriteAllBytes(Project.GetTileFilePath(Path.Combine(dir, "SeabedData"), t.Offset), bytes);
            }
            return dir;
        }

        [Fact]
        public void Project_SavedAsDtm_IsPatchedBackIntoTiles()
        {
            string dir = MakeProject("a", (new Point(0, 0), -1234), (new Point(25, 0), -500));
            Project project = Project.Load(null, dir);
            // Bounds span tile offsets, not tile extents: two tiles at x 0 and 25 give width 25
            // and height 0.
            Assert.Equal(new Rectangle(0, 0, 25, 0), project.GetOffsetBounds());
            Assert.Equal(-1234, project[10, 10]);
            // Column 260 is 26 m east, inside the tile at offset 25. Column 600 is 60 m east,
            // where no tile exists, so the unknown depth comes back.
            Assert.Equal(-500, project[10, 260]);
            Assert.Equal(UNKNOWN, project[10, 600]);

            string dtm = Path.Combine(_Dir, "a.dtm");
            project.SaveAsDtm(dtm, new DocumentSettings(16, 0.5, new[] { SectionName.LAVd }));
            string patched = MakeProject("b");
            using (var doc = new FenneMex.DtmEx.Document(dtm, DocumentMode.READONLY))
            {
                // The document works in world coordinates and metres: (2005, 1005) is 5 m east and
                // north of the origin in the first tile, so -1234 cm reads as -12.34 m. x 2030
                // falls in the second tile.
                Assert.Equal(-12.34, doc.GetDepthAt(new WPoint(2005, 1005)), 9);
                Assert.Equal(-5.0, doc.GetDepthAt(new WPoint(2030, 1020)), 9);
                Assert.True(double.IsNaN(doc.GetDepthAt(new WPoint(2060, 1005))));
                // Each area's range lies between the two tile depths.
                Assert.All(doc.Areas, a => Assert.True(a.ZMin >= -12.35 && a.ZMax <= -4.99, a.ZMin + " " + a.ZMax));
                // The error callback rethrows, so any failure while patching fails the test. The
                // returned 6 matches the tile count found on reloading.
                Assert.Equal(6, Project.ApplyPatch(null, patched, doc, (f, e) => throw e));
            }
            Project back = Project.Load(null, patched);
            Assert.Equal(6, back.Tiles.Count);
            Assert.Equal(-1234, back[100, 100]);
            // Row 200, column 400 is 40 m east, inside the second tile's span of 25 to 50 m.
            Assert.Equal(-500, back[200, 400]);
            Assert.Equal(UNKNOWN, back[100, 600]);
        }

        [Fact]
        public void PixelsWritten_AreFlushedClippedAndCleared()
        {
            string dir = MakeProject("a", (new Point(0, 0), -1234));
            Project project = Project.Load(null, dir);
            // Writes land in a loaded tile, a new tile east of it, one at negative offsets and one
            // 1000 m east. Row -5, column -5 falls in the tile at offset (-25, -25), and column
            // 10000 falls in the tile at x 1000.
            project[10, 10] = -1;
            project[10, 300] = -42;
            project[-5, -5] = -7;
            // Far outside the matrix: it grows.
            project[10, 10000] = -9;
            project.Flush();
            // The loaded tile keeps its other pixel bytes; a new tile gets zeros, not the loaded tile's.
            Assert.Equal(new byte[] { 9, 0 }, new[] { new Point(0, 0), new Point(25, 0) }.Select(o => File.ReadAllBytes(Project.GetTileFilePath(Path.Combine(dir, "SeabedData"), o))[2]));
            project = Project.Load(null, dir);
            Assert.Equal(4, project.Tiles.Count);
            // Offsets run from -25 to 1000 in x and from -25 to 0 in y, giving width 1025 and
            // height 25.
            Assert.Equal(new Rectangle(-25, -25, 1025, 25), project.GetOffsetBounds());
            // Row 11, column 11 keeps the loaded depth. Row 11, column 300 lies in the new tile
            // but was never written, so it reads unknown.
            Assert.Equal(new short[] { -1, -1234, -42, -7, -9, UNKNOWN },
                new[] { project[10, 10], project[11, 11], project[10, 300], project[-5, -5], project[10, 10000], project[11, 300] });

            // The rectangle lies within the tile at offset (0, 0), which is then the only tile
            // left in memory and on disk.
            project.Clip(new System.Windows.Rect(2001, 1001, 5, 5));
            Assert.Single(project.Tiles);
            Assert.Equal(UNKNOWN, project[10, 300]);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "SeabedData")));
            // Clear deletes every tile file, after which even a formerly loaded pixel reads
            // unknown.
            project.Clear();
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "SeabedData")));
            Assert.Equal(UNKNOWN, project[11, 11]);
        }

        [Fact]
        public void TileAndSettings_AreReadFromTheirFiles()
        {
            string dir = MakeProject("a", (new Point(-25, 50), -1234));
            Directory.CreateDirectory(Path.Combine(dir, "Other"));
            // The file name is the one GetTileFilePath produced for offset (-25, 50); the move
            // only succeeds if it matches.
            File.Move(Path.Combine(dir, "SeabedData", "m25xp50.sbf"), Path.Combine(dir, "Other", "m25xp50.sbf"));
            // The configured absolute directory does not exist. The expected seabed path is the
            // folder with the same last name inside the project.
            File.WriteAllText(Path.Combine(dir, "user.config"),
                "<configuration><setting name=\"XSystem_SeabedDataDirectory\"><value>/elsewhere/Other</value></setting></configuration>");
            var settings = ProjectSettings.LoadFromDirectory(dir);
            Assert.Equal(Path.Combine(dir, "Other"), settings.SeabedPath);
            Assert.Equal(new WPoint(2000, 1000), settings.Origin);
            Assert.Single(Project.Load(null, dir).Tiles);

            Tile tile = Tile.Load(Path.Combine(dir, "Other", "m25xp50.sbf"));
            Assert.Equal(new Point(-25, 50), tile.Offset);
            // A NaN depth written to row 3, column 4 is expected to be drawn with alpha 0.
            tile[3, 4] = Tile.MetersToDepth(double.NaN);
            using (Bitmap bmp = tile.ToDrawingBitmap(ColorTable.CreateDefault()))
            {
                // Row 3, column 4 is pixel (4, 3).
                Assert.Equal(0, bmp.GetPixel(4, 3).A);
                // Pixel (3, 4) is untouched and gets the default colour table's colour for -12.34
                // m.
                Assert.Equal(ColorTable.CreateDefault().ColorOfZ(-12.34).ToArgb(), bmp.GetPixel(3, 4).ToArgb());
            }
            // Metres become centimetres saturated to the short range: 400 m would be 40000 and
            // clamps to 32767, -400 m clamps to -32768, and -1.234 m gives -123.
            Assert.Equal(new short[] { 32767, -32768, -123 }, new[] { Tile.MetersToDepth(400), Tile.MetersToDepth(-400), Tile.MetersToDepth(-1.234) });

            Directory.Delete(Path.Combine(dir, "Other"), true);
            File.Delete(Path.Combine(dir, "a.shprj"));
            // With the seabed folder and the project file gone, loading the settings throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => ProjectSettings.LoadFromDirectory(dir));
        }
    }
}
