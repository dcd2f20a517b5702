/*
 * Builds a height lookup over a document's areas by sorting them into a 2-D grid of square cells,
 * each `AreaWidth` values wide, with positions relative to the document's index bounds. Pixel
 * reads find the cell, then scan its areas from last to first for a non-NaN value. `GetIndices`
 * and `IndicesToCoordinates` convert between world coordinates and integer indices using cell
 * centres. The static `Load` overloads open a file, stream or archive entry, optionally crop the
 * document, and build the matrix. `ToMatrixOfFloats` expands everything into one dense array with
 * the same overlap rule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;   // =pixelformat
using System.IO;
using System.Windows;
using SharpCompress.Archives;
using System.IO.Compression;

namespace FenneMex.Dtm
{
    public class Matrix
    {
        /// <summary>
        /// Indexed [cellY, cellX]. Each list holds the areas in that cell in document order, and
        /// cells without areas stay null.
        /// </summary>
        private List<Area>[,] Areas;
        public Rect Bounds { get; private set; }
        public Rectangle IndexBounds { get; private set; }
        public double GridSize { get; private set; }

        // Method/Indexer to get at individual pixels
        public float this[int y, int x]
        {
            // Indices are relative to `IndexBounds`. For example, with AreaWidth 100, (y=250,
            // x=130) lands in cell (2, 1) at local offset ty=50, tx=30, so VAL index 50*Width+30
            // is read. Later areas take precedence, and a NaN there falls through to earlier
            // areas.
            get
            {
                var cellX = Math.DivRem(x, AreaWidth, out int tx);
                var cellY = Math.DivRem(y, AreaWidth, out int ty);
                var cellAreas = Areas[cellY, cellX];
                if (cellAreas == null || cellAreas.Count == 0)
                {
                    return Single.NaN;
                }
                for (int i = cellAreas.Count - 1; i >= 0; --i)
                {
                    var area = cellAreas[i];
                    var value = area.VAL[ty * area.Width + tx];
                    if (!Double.IsNaN(value))
                    {
                        return (float)value;
                    }
                }
                return Single.NaN;
            }
        }

        private readonly int AreaWidth;

        /// <summary>
        /// Follows the array convention: dimension 0 is the row count (height) and dimension 1 is
        /// the column count (width).
        /// </summary>
        public int GetLength(int dim)
        {
            switch (dim)
            {
                case 0: return IndexBounds.Height;
                case 1: return IndexBounds.Width;
                default: throw new ArgumentException("Matrix: No dimension other than 0 and 1");
            }
        }

        /// <summary>
        /// Computes the integer indices of a coordinate and whether they lie inside the matrix.
        /// </summary>
        /// <param name="xy">coordinates of the DTM point</param>
        /// <returns>whether the indices are inside the matrix, and the integer indices.</returns>
        public (bool, System.Drawing.Point) GetIndices(System.Windows.Point xy)
        {
            var ib = IndexBounds;
            // Subtracting 0.5 before rounding maps each grid cell's span onto its index. For
            // example, GridSize 0.5 and X 10.3 give 20.6 - 0.5 = 20.1, which rounds to 20; then
            // `ib.X` is subtracted.
            var ix = (int)(Math.Round(xy.X / GridSize - 0.5) - ib.X);
            if (ix < 0 || ix >= ib.Width)
            {
                return (false, System.Drawing.Point.Empty);
            }
            var iy = (int)(Math.Round(xy.Y / GridSize - 0.5) - ib.Y);
            if (iy < 0 || iy >= ib.Height)
            {
                return (false, System.Drawing.Point.Empty);
            }
            return (true, new System.Drawing.Point(ix, iy));
        }

        /// <summary>
        /// Returns the coordinates of unprojected data. Is the inverse operation to GetIndices.
        /// </summary>
        /// <param name="indices"></param>
        /// <returns></returns>
        public System.Windows.Point IndicesToCoordinates(System.Drawing.Point indices) =>
            new System.Windows.Point((IndexBounds.X + indices.X) * GridSize + 0.5 * GridSize, (IndexBounds.Y + indices.Y) * GridSize + 0.5 * GridSize);

        public Matrix()
        {
        }

        public Matrix(Document dtm)
        {
            AreaWidth = dtm.AreaWidth;

            Bounds = dtm.GetBounds();
            IndexBounds = dtm.GetIndexBounds();
            GridSize = dtm.Grid;

            // Integer division, so any leftover width narrower than one `AreaWidth` gets no cell.
            int numCellsX = IndexBounds.Width / AreaWidth;
            int numCellsY = IndexBounds.Height / AreaWidth;

            Areas = new List<Area>[numCellsY, numCellsX];

            foreach (Area area in dtm.Areas)
            {
                // Area positions are shifted to the `IndexBounds` origin, matching the relative
                // indices the indexer uses.
                int cellX = (area.Xgrid - IndexBounds.X) / AreaWidth;
                int cellY = (area.Ygrid - IndexBounds.Y) / AreaWidth;

                if (Areas[cellY, cellX] == null)
                {
                    Areas[cellY, cellX] = new List<Area>();
                }

                Areas[cellY, cellX].Add(area);
            }
        }

        public static Matrix Load(Stream stream, Rect? crop)
        {
            var dtm = Document.Load(stream);
            // When a crop rectangle is given, the document is cropped before the cell grid is
            // built, so the bounds describe the cropped data.
            return new Matrix(crop == null ? dtm : dtm.Crop(crop.Value));
        }
        public static Matrix Load(ZipArchiveEntry entry, Rect? crop)
        {
            using var stream = entry.Open();
            // The entry's length is passed along with the opened stream, and the stream is
            // disposed once loading returns.
            return Load(new U.StreamWithReadPosition(stream, entry.Length), crop);
        }

        public static Matrix Load(IArchiveEntry entry, Rect? crop)
        {
            using var stream = entry.OpenEntryStream();
            return Load(new U.StreamWithReadPosition(stream, entry.Size), crop);
        }


        public static Matrix Load(string filepath, Rect? crop)
        {
            // The file is closed as soon as `Load` returns.
            using var stream = File.OpenRead(filepath);
            return Load(stream, crop);
        }

        /// <summary>
        /// Copies the values of all areas into one dense matrix.
        /// Cells without data are NaN.
        /// </summary>
        /// <returns>a matrix of floats. May be very large</returns>
        public float[,] ToMatrixOfFloats()
        {
            // Cells not covered by any area stay NaN from the fill loop below.
            int height = IndexBounds.Height;
            int width = IndexBounds.Width;

            float[,] image = new float[height, width];
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    image[i, j] = Single.NaN;
                }
            }

            int areaRows = Areas.GetLength(0);
            int areaCols = Areas.GetLength(1);
            int areaWidth = AreaWidth;

            for (int areaRow = 0; areaRow < areaRows; areaRow++)
            {
                int imageRowOffset = areaRow * areaWidth;

                for (int areaCol = 0; areaCol < areaCols; areaCol++)
                {
                    int imageColOffset = areaCol * areaWidth;

                    List<Area> areaList = Areas[areaRow, areaCol];
                    if (areaList == null || areaList.Count == 0)
                    {
                        continue;
                    }

                    // Areas are copied in list order, and NaN values are skipped, so later areas
                    // overwrite earlier ones only where they hold data, the same precedence the
                    // indexer applies.
                    foreach (Area area in areaList)
                    {
                        List<double> values = area.VAL;
                        int valueIndex = 0;

                        // Values are read row-major, `areaWidth` per row, from the start of each
                        // area's VAL list.
                        for (int i = 0; i < areaWidth; i++)
                        {
                            for (int j = 0; j < areaWidth; j++)
                            {
                                double value = values[valueIndex];
                                valueIndex++;

                                if (double.IsNaN(value))
                                {
                                    continue;
                                }

                                image[imageRowOffset + i, imageColOffset + j] = (float)value;
                            }
                        }
                    }
                }
            }

            return image;

        }
    }
}
