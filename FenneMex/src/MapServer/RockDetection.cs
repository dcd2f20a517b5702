/*
 * Finds rocks in terrain grids as local peaks, stores and converts them as comma-separated
 * records, and tracks map tiles for later deletion. RockDetection holds the JSON-saved settings.
 * Its instance DetectRocks loads include and exclude polygons and each DTM file. The static
 * DetectRocks then smooths the grid, finds strict 3x3 maxima and keeps those that rise far enough
 * above a ring average; each is snapped to the highest raw cell nearby and filtered by the
 * polygons. RefreshRocks snaps existing rocks again against the current DTM files. RockFile is one
 * record, written by the Write extension and parsed by Read; TileTrackerForDelete lists existing
 * tiles over given areas, crosses off those reported written, and deletes the rest.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Windows;
using FenneMex.MapData;
using FenneMex.Dtm;
using FenneMex.MapServer.Messages;
using System.Globalization;
using FenneMex.GeoTransform;
using FenneMex.Json;
using System.Runtime.CompilerServices;
using Point = System.Windows.Point;

namespace FenneMex.MapServer
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, so the selection and message properties are
    /// not saved with the settings.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RockDetection : PropertyChangedNotifier
    {
        /// <summary>
        /// Peak size in the same units as the DTM grid spacing; divided by that spacing, it sets
        /// both the smoothing radius and the snap search radius in cells.
        /// </summary>
        private double _MinimumDiameter;
        [JsonProperty]
        [DefaultValue(0.5)]
        public double MinimumDiameter { get { return _MinimumDiameter; } set { SetPropertyAndNotifyIfNeeded(ref _MinimumDiameter, value); } }

        /// <summary>
        /// How far a smoothed peak must rise above the average of the radius-9 ring around it to
        /// count as a rock.
        /// </summary>
        private double _MinimumHeight;
        [JsonProperty]
        [DefaultValue(0.2)]
        public double MinimumHeight { get { return _MinimumHeight; } set { SetPropertyAndNotifyIfNeeded(ref _MinimumHeight, value); } }

        /// <summary>
        /// Terrain files read by the instance DetectRocks and RefreshRocks; relative entries are
        /// joined to the source directory passed to them. Both loop over it directly, so it must
        /// not be null when they run.
        /// </summary>
        private ObservableCollection<string> _DtmFilePaths;
        [JsonProperty]
        [JsonDefaultValue("[]", typeof(ObservableCollection<string>))]
        public ObservableCollection<string> DtmFilePaths { get { return _DtmFilePaths; } set { SetPropertyAndNotifyIfNeeded(ref _DtmFilePaths, value); } }

        private string _SelectedDtmFilePath;
        public string SelectedDtmFilePath { get { return _SelectedDtmFilePath; } set { SetPropertyAndNotifyIfNeeded(ref _SelectedDtmFilePath, value); } }

        private string _Message;
        public string Message { get { return _Message; } set { SetPropertyAndNotifyIfNeeded(ref _Message, value); } }

        private string _MessageRefresh;
        public string MessageRefresh { get { return _MessageRefresh; } set { SetPropertyAndNotifyIfNeeded(ref _MessageRefresh, value); } }

        /// <summary>
        /// Returns the existing list, or stores a new empty one through the setter when it is null,
        /// so the change is notified and callers can add paths without a null check.
        /// </summary>
        public ObservableCollection<string> GetDtmFilePathsCreateIfNeeded()
        {
            var result = DtmFilePaths;
            if (result == null)
            {
                result = new ObservableCollection<string>();
                DtmFilePaths = result;
            }
            return result;
        }

        /// <summary>
        /// Polygon files bounding the search; when none are listed, every location passes the
        /// include test.
        /// </summary>
        private ObservableCollection<string> _AreaFilePaths;
        [JsonProperty]
        [JsonDefaultValue("[]", typeof(ObservableCollection<string>))]
        public ObservableCollection<string> AreaFilePaths { get { return _AreaFilePaths; } set { SetPropertyAndNotifyIfNeeded(ref _AreaFilePaths, value); } }

        private string _SelectedAreaFilePath;
        public string SelectedAreaFilePath { get { return _SelectedAreaFilePath; } set { SetPropertyAndNotifyIfNeeded(ref _SelectedAreaFilePath, value); } }

        /// <summary>
        /// Polygon files whose interiors remove detections; when none are listed, nothing is
        /// removed.
        /// </summary>
        private ObservableCollection<string> _ExcludeAreaFilePaths;
        [JsonProperty]
        [JsonDefaultValue("[]", typeof(ObservableCollection<string>))]
        public ObservableCollection<string> ExcludeAreaFilePaths { get { return _ExcludeAreaFilePaths; } set { SetPropertyAndNotifyIfNeeded(ref _ExcludeAreaFilePaths, value); } }

        private string _SelectedExcludedAreaFilePath;
        public string SelectedExcludedAreaFilePath { get { return _SelectedExcludedAreaFilePath; } set { SetPropertyAndNotifyIfNeeded(ref _SelectedExcludedAreaFilePath, value); } }

        public ObservableCollection<string> GetAreaFilePathsCreateIfNeeded()
        {
            var result = AreaFilePaths;
            if (result == null)
            {
                result = new ObservableCollection<string>();
                AreaFilePaths = result;
            }
            return result;
        }

        /// <summary>
        /// Averages the non-NaN values at the points the generator yields for xy and radius,
        /// skipping points outside the matrix. Fewer than 2*radius valid values gives NaN, so at
        /// radius 9 at least 18 are needed.
        /// </summary>
        private static double AverageOf(float[,] mtx, System.Drawing.Point xy, int radius, U.CirclePointsGenerator cpg)
        {
            var ylen = mtx.GetLength(0);
            var xlen = mtx.GetLength(1);
            double total = 0.0;
            int count = 0;
            foreach (var p in cpg.CirclePoints(xy, radius))
            {
                if (p.Y >= 0 && p.X >= 0 && p.Y < ylen && p.X < xlen)
                {
                    var val = mtx[p.Y, p.X];
                    if (!float.IsNaN(val))
                    {
                        total += val;
                        count++;
                    }
                }
            }
            if (count < 2 * radius)
            {
                return double.NaN;
            }
            return total / count;
        }

        /// <summary>
        /// Circular mean filter: each cell becomes the plain average of the non-NaN cells within
        /// radius of it.
        /// </summary>
        private static float[,] Smooth2dCircle(float[,] mtx, double radius)
        {
            // A cell counts when dx²+dy² is at most radius² rounded; for radius 3.0 that is 9, so
            // (3,0) counts and (2,3), at 13, does not. radiusRoundedUp bounds the square that is
            // scanned, clipped at the matrix edges.
            int rad2rounded = (int)Math.Round(radius * radius);
            int radiusRoundedUp = (int)Math.Ceiling(radius);

            int ylen = mtx.GetLength(0);
            int xlen = mtx.GetLength(1);
            var result = new float[ylen, xlen];
            for (int y = 0; y < ylen; y++)
            {
                int ylow = Math.Max(0, y - radiusRoundedUp);
                int yhigh = Math.Min(ylen - 1, y + radiusRoundedUp);
                for (int x = 0; x < xlen; x++)
                {
                    // NaN input cells are skipped and stay 0 in the result. A non-NaN cell always
                    // includes itself, so weight is at least 1 here.
                    if (!float.IsNaN(mtx[y,x]))
                    {
                        int xlow = Math.Max(0, x - radiusRoundedUp);
                        int xhigh = Math.Min(xlen - 1, x + radiusRoundedUp);
                        
                        double total = 0.0;
                        int weight = 0;
                        for (int y2 = ylow; y2 <= yhigh; y2++)
                        {
                            int deltay2 = y2 - y;
                            for (int x2 = xlow; x2 <= xhigh; x2++)
                            {
                                if ((x2 - x) * (x2 - x) + deltay2 * deltay2 <= rad2rounded)
                                {
                                    var val = mtx[y2, x2];
                                    if (!float.IsNaN(val))
                                    {
                                        const int WEIGHT = 1;
                                        total += WEIGHT * val;
                                        weight += WEIGHT;
                                    }
                                }
                            }
                        }
                        if (weight != 0)
                        {
                            result[y, x] = (float)(total / weight);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns defaultValueWhenNoPolygons for a null or empty list, otherwise true as soon as
        /// any polygon includes pt.
        /// </summary>
        private static bool IsInAreas(Point pt, List<List<Point>> polygons, bool defaultValueWhenNoPolygons)
        {
            if (polygons == null || polygons.Count == 0)
            {
                return defaultValueWhenNoPolygons;
            }
            foreach (var polygon in polygons)
            {
                if (SystemWindowsPointExtensions.IncludesPoint(polygon, pt))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the largest raw value within search_radius of (x, y), starting from
        /// the centre cell.
        /// </summary>
        private static System.Drawing.Point ShallowestLocation(float[,] o_mtx, int x, int y, double search_radius)
        {
            int ylen = o_mtx.GetLength(0);
            int xlen = o_mtx.GetLength(1);
            // The scan square uses ceil(r + 0.5) while the circle test uses (int)(r²); for r = 2.5
            // that gives a 3-cell square and keeps cells with dx²+dy² <= 6.
            int radiusRoundedUp = (int)Math.Ceiling(search_radius + 0.5);
            int rad2rounded = (int)(search_radius * search_radius);
            float bestz = o_mtx[y, x];
            System.Drawing.Point bestxy = new System.Drawing.Point(x, y);

            int ylow = Math.Max(0, y - radiusRoundedUp);
            int yhigh = Math.Min(ylen - 1, y + radiusRoundedUp);
            int xlow = Math.Max(0, x - radiusRoundedUp);
            int xhigh = Math.Min(xlen - 1, x + radiusRoundedUp);

            for (int y2 = ylow; y2 <= yhigh; y2++)
            {
                var deltay2 = y2 - y;
                for (int x2 = xlow; x2 <= xhigh; x2++)
                {
                    int deltax2 = x2 - x;
                    if (deltay2 * deltay2 + deltax2 * deltax2 <= rad2rounded)
                    {
                        var z = o_mtx[y2, x2];
                        if (!float.IsNaN(z))
                        {
                            // Written as !(z < bestz) so an equal value moves the pick to the
                            // later-scanned cell, and a NaN centre is replaced by the first valid
                            // cell.
                            if (!(z < bestz))
                            {
                                bestz = z;
                                bestxy = new System.Drawing.Point(x2, y2);
                            }
                        }
                    }
                }
            }
            return bestxy;
        }

        /// <summary>
        /// Peaks are found on a smoothed copy, and then each surviving peak is placed and measured
        /// on the raw grid.
        /// </summary>
        public static List<RockFile> DetectRocks(Document dtm, Matrix dtmMatrix,
            double minDiameter, double minHeight,
            List<List<Point>> areaPolygons,
            List<List<Point>> excludePolygons,
            DateTime timestampNetUtc)
        {
            double grid = dtm.Grid;
            var neighbors = new float[8];
            // Raw values are kept for the final snap and depth; only the peak search uses the
            // smoothed copy.
            float[,] o_mtx = dtmMatrix.ToMatrixOfFloats();
            // The loop bounds leave a 4-cell border unscanned on every side, so the 3x3 neighbour
            // reads never leave the array.
            int ylen = o_mtx.GetLength(0) - 2 * 2;
            int xlen = o_mtx.GetLength(1) - 2 * 2;
            var cpg = new U.CirclePointsGenerator();
            var aves = new double[10];
            var result = new List<RockFile>();
            // With minDiameter 0.5 and grid 0.25, the smoothing radius is 3.0 cells and the snap
            // search radius below is 2.5 cells.
            double smoothingRadius = minDiameter / grid + 1.0;
            float[,] smoothedMatrix = Smooth2dCircle(o_mtx, smoothingRadius);
            double pointSearchRadius = minDiameter / grid + 0.5;
            HashSet<System.Drawing.Point> assignedXYs = new HashSet<System.Drawing.Point>();
            for (int y = 4; y < ylen; y++)
            {
                for (int x = 4; x < xlen; x++)
                {
                    float me = smoothedMatrix[y, x];
                    if (float.IsNaN(me))
                    {
                        continue;
                    }
                    neighbors[0] = smoothedMatrix[y - 1, x - 1];
                    neighbors[1] = smoothedMatrix[y - 1, x];
                    neighbors[2] = smoothedMatrix[y - 1, x + 1];
                    neighbors[3] = smoothedMatrix[y, x - 1];
                    neighbors[4] = smoothedMatrix[y, x + 1];
                    neighbors[5] = smoothedMatrix[y + 1, x - 1];
                    neighbors[6] = smoothedMatrix[y + 1, x];
                    neighbors[7] = smoothedMatrix[y + 1, x + 1];
                    if (!float.IsNaN(neighbors[0]) && !float.IsNaN(neighbors[1]) && !float.IsNaN(neighbors[2])
                        && !float.IsNaN(neighbors[3]) && !float.IsNaN(neighbors[4])
                        && !float.IsNaN(neighbors[5]) && !float.IsNaN(neighbors[6]) && !float.IsNaN(neighbors[7]))
                    {
                        // The comparison is strict, so a plateau of equal smoothed values yields
                        // no peak.
                        var isMax = (me > neighbors[0] && me > neighbors[1] && me > neighbors[2]
                            && me > neighbors[3] && me > neighbors[4]
                            && me > neighbors[5] && me > neighbors[6] && me > neighbors[7]);
                        if (isMax)
                        {
                            int bestrad = 10;
                            aves[0] = me;
                            var xy = new System.Drawing.Point(x, y);
                            for (int radius = 1; radius < 10; radius++)
                            {
                                aves[radius] = AverageOf(smoothedMatrix, xy, radius, cpg);
                            }
                            // bestrad is 10, so Math.Min picks index 9 and height is measured
                            // against the radius-9 ring average. Example: a peak of 12.40 over a
                            // ring of 12.15 gives 0.25, which is kept for a minimum of 0.2.
                            var height = me - aves[Math.Min(9, bestrad)];
                            if (height < minHeight)
                            {
                                continue;
                            }
                            // Several smoothed peaks can snap to the same raw cell. Only the first
                            // one is kept, and later ones are skipped.
                            var shallowestPoint = ShallowestLocation(o_mtx, x, y, pointSearchRadius);
                            if (assignedXYs.Contains(shallowestPoint))
                            {
                                continue;
                            }
                            assignedXYs.Add(shallowestPoint);
                            // The snapped raw cell, not the smoothed peak, is converted, so the
                            // polygon tests and the stored location use the same point.
                            var pt = dtmMatrix.IndicesToCoordinates(shallowestPoint);
                            // A point passes when it lies in some include polygon (or none are
                            // given) and in no exclude polygon. The cell is already in
                            // assignedXYs, so a rejected cell still blocks later peaks that snap
                            // to it.
                            if (!IsInAreas(pt, areaPolygons, true)
                                || IsInAreas(pt, excludePolygons, false))
                            {
                                continue;
                            }
                            // Depth is the raw value at the snapped cell rounded to the nearest
                            // centimetre. Every rock from one call gets the same timestamp and the
                            // automatic user id.
                            var depth = RockFile.RoundDepthDownCentimeter(o_mtx[shallowestPoint.Y, shallowestPoint.X]);
                            result.Add(new RockFile() { Location = pt, Z = depth, TicksNetUtc = (ulong)timestampNetUtc.Ticks, UserId = RockFile.USERID_AUTOMATIC });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs detection with no exclude polygons and the current UTC time. It then draws a black
        /// plus on the bitmap, changed in place, for each rock whose location maps back to a grid
        /// cell.
        /// </summary>
        public static List<RockFile> DetectRocks(Document dtm,
            double minDiameter, double minHeight,
            System.Drawing.Bitmap bitmap, int bitmapFactor,
            List<List<Point>> areaPolygons)
        {
            var black = System.Drawing.Color.FromArgb(unchecked((int)0xFF000000));
            void Mark(int x, int y)
            {
                if (x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height) bitmap.SetPixel(x, y, black);
            }
            Matrix dtmMatrix = new Matrix(dtm);
            int ylen = dtmMatrix.GetLength(0);
            var rockFiles = DetectRocks(dtm, dtmMatrix, minDiameter, minHeight, areaPolygons, null, DateTime.UtcNow);
            foreach (var rockFile in rockFiles)
            {
                (bool success, System.Drawing.Point indices) = dtmMatrix.GetIndices(rockFile.Location);
                if (success)
                {
                    // Bitmap rows run top-down while matrix rows are flipped, and each bitmap
                    // pixel covers bitmapFactor cells. The plus shape writes one pixel either
                    // side, and Mark leaves out those past the bitmap edge.
                    int y = (ylen - indices.Y - 1) / bitmapFactor;
                    // Example: with ylen 1000, bitmapFactor 4 and cell (8, 0), the pixel is y =
                    // 999 / 4 = 249 and x = 2.
                    int x = indices.X / bitmapFactor;
                    Mark(x, y);
                    Mark(x - 1, y);
                    Mark(x + 1, y);
                    Mark(x, y - 1);
                    Mark(x, y + 1);
                }
            }
            return rockFiles;
        }

        /// <summary>
        /// Rooted paths, and any path when the source directory is blank, are returned unchanged;
        /// otherwise the path is joined to the source directory.
        /// </summary>
        private static string CombinePathWithSourceIfNeeded(string filepath, string sourceDirectory)
        {
            if (string.IsNullOrWhiteSpace(sourceDirectory) || Path.IsPathRooted(filepath))
            {
                return filepath;
            }
            return Path.Combine(sourceDirectory, filepath);
        }

        /// <summary>
        /// Each file is loaded as a task file and its points become one polygon. A null list gives
        /// an empty result, which IsInAreas treats as no polygons.
        /// </summary>
        private static List<List<Point>> LoadAreaFiles(IEnumerable<string> filepaths, string sourceDirectory)
        {
            var result = new List<List<Point>>();
            if (filepaths != null)
            {
                foreach (var path in filepaths)
                {
                    var task = TaskFile.LoadFromFile(CombinePathWithSourceIfNeeded(path, sourceDirectory));
                    result.Add(task.Points);
                }
            };
            return result;
        }

        /// <summary>
        /// Moves each rock that falls inside this DTM to the highest raw cell nearby and resets its
        /// Z; rocks outside it are left alone. The rock objects are changed in place.
        /// </summary>
        private static void RefreshRocks(FenneMex.Dtm.Document dtm, List<RockFile> rocks, double minimumDiameter)
        {
            // The search reaches twice the minimum diameter: with diameter 0.5 and grid 0.25 it is
            // 4 cells.
            double spheresearchradiusincells = (2.0 * minimumDiameter) / dtm.Grid;
            var dtmMatrix = new Matrix(dtm);
            var mtx = dtmMatrix.ToMatrixOfFloats();
            foreach (var rock in rocks)
            {
                (bool success, System.Drawing.Point indices) = dtmMatrix.GetIndices(rock.Location);
                if (success)
                {
                    var px = ShallowestLocation(mtx, indices.X, indices.Y, spheresearchradiusincells);
                    var pt = dtmMatrix.IndicesToCoordinates(px);
                    var depth = RockFile.RoundDepthDownCentimeter(mtx[px.Y, px.X]);

                    rock.Location = pt;
                    rock.Z = depth;
                }
            }
        }

        /// <summary>
        /// Area files are loaded once and reused for every DTM, and all rocks share one timestamp
        /// taken at the start.
        /// </summary>
        public List<RockFile> DetectRocks(string sourceDirectory)
        {
            var timestampUtc = DateTime.UtcNow;
            var areaPolygons = LoadAreaFiles(this.AreaFilePaths, sourceDirectory);
            var excludePolygons = LoadAreaFiles(this.ExcludeAreaFilePaths, sourceDirectory);
            var result = new List<RockFile>();
            foreach (string filepath in this.DtmFilePaths)
            {
                var document = FenneMex.Dtm.Document.AutoLoad(CombinePathWithSourceIfNeeded(filepath, sourceDirectory));
                Matrix dtmMatrix = new Matrix(document);
                var rockfiles = RockDetection.DetectRocks(document, dtmMatrix, this.MinimumDiameter, this.MinimumHeight, areaPolygons, excludePolygons, timestampUtc);
                result.AddRange(rockfiles);
            }
            return result;
        }

        /// <summary>
        /// Calls the static RefreshRocks once per DTM file in list order. A rock covered by several
        /// files is snapped again by each, starting from where the previous file moved it; the same
        /// list is returned.
        /// </summary>
        public List<RockFile> RefreshRocks(List<RockFile> rocks, string sourceDirectory)
        {
            double minimumDiameter = this.MinimumDiameter;
            foreach (string filepath in this.DtmFilePaths)
            {
                var document = FenneMex.Dtm.Document.AutoLoad(CombinePathWithSourceIfNeeded(filepath, sourceDirectory));
                RefreshRocks(document, rocks, minimumDiameter);
            }
            return rocks;
        }
    }

    /// <summary>
    /// One rock record, stored as one comma-separated line: local location, depth, .NET UTC ticks
    /// and user id.
    /// </summary>
    public class RockFile
    {
        public const string USERID_AUTOMATIC = "Automatic";
        private static readonly char[] COMMAS = new char[] { ',' };
        public Point Location;
        public double Z;
        public ulong TicksNetUtc;
        public string UserId;

        /// <summary>
        /// Rounds z up to the next centimetre, unlike ToLine, which rounds to nearest with ties to
        /// even; 1.231 becomes 1.24 here and 1.23 in ToLine.
        /// </summary>
        public static string CreateLine(Point localpos, double z, ulong ticksNetUtc, string userId)
        {
            double rounded = 0.01 * Math.Ceiling(100 * z);

            // Invariant formatting keeps '.' as the decimal mark so the commas stay field
            // separators, matching the invariant parsing in Read.
            return FormattableString.Invariant($"{localpos.X:F2},{localpos.Y:F2},{rounded:F2},{ticksNetUtc},{userId}");
        }

        public string ToLine()
        {
            double rounded = Math.Round(this.Z, 2, MidpointRounding.ToEven);
            return FormattableString.Invariant($"{this.Location.X:F2},{this.Location.Y:F2},{rounded:F2},{this.TicksNetUtc},{this.UserId}");
        }

        /// <summary>
        /// A line needs at least three fields (X, Y, Z); the fourth and fifth, ticks and user id,
        /// are optional, and extra fields are ignored. Lines with fewer fields, or with a value
        /// that fails to parse, are skipped and reading goes on.
        /// </summary>
        public static List<RockFile> Read(string filepath)
        {
            var result = new List<RockFile>();
            int ignored = 0;
            Exception sampleException = null;
            // The sharing flags let other processes keep the file open for writing or deletion
            // while it is read.
            using (var streamReader = new StreamReader(U.FileUtils.NewFileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                while (!streamReader.EndOfStream)
                {
                    var line = streamReader.ReadLine();
                    var splits = line.Split(COMMAS);
                    try
                    {
                        if (splits.Length >= 3)
                        {
                            var rf = new RockFile()
                            {
                                Location = new Point(double.Parse(splits[0], CultureInfo.InvariantCulture),
                                double.Parse(splits[1], CultureInfo.InvariantCulture)),
                                Z = double.Parse(splits[2], CultureInfo.InvariantCulture),
                            };
                            if (splits.Length >= 4)
                            {
                                rf.TicksNetUtc = ulong.Parse(splits[3], CultureInfo.InvariantCulture);
                            }
                            if (splits.Length >= 5)
                            {
                                rf.UserId = splits[4].Trim();
                            }
                            result.Add(rf);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (sampleException == null)
                        {
                            sampleException = ex;
                        }
                        ignored++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only the location goes through the callback; Z and ticks pass through unchanged, and the
        /// user id becomes the position's name.
        /// </summary>
        public Position ToMessagesPosition(Func<Point, Point> localToGps)
        {
            Point gps = localToGps(this.Location);
            return new Position()
            {
                TimestampNetUtc = this.TicksNetUtc,
                Location = gps,
                Z = this.Z,
                Name = this.UserId,
            };
        }

        /// <summary>
        /// Rounds to the nearest hundredth with Math.Round's default ties-to-even; 3.456 gives 346
        /// hundredths, so 3.46.
        /// </summary>
        public static double RoundDepthDownCentimeter(double x)
        {
            return 0.01 * Math.Round(100 * x);
        }
    }

    public static class RockFileExtensions
    {
        /// <summary>
        /// Replaces the file contents with one ToLine per rock.
        /// </summary>
        public static void Write(this IEnumerable<RockFile> rocks, string filepath)
        {
            using (var fs = U.FileUtils.NewFileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // OpenOrCreate does not truncate, so the length is reset here to drop any longer
                // earlier content.
                fs.SetLength(0);
                // ASCII encoding turns non-ASCII user id characters into '?'. leaveOpen is true,
                // so the outer using is what closes the file stream.
                using (StreamWriter streamWriter = new StreamWriter(fs, Encoding.ASCII, 128 * 1024, true))
                {
                    foreach (var rock in rocks)
                    {
                        streamWriter.WriteLine(rock.ToLine());
                    }
                }
            }
        }

        /// <summary>
        /// The sequence is lazy: the callback runs for each rock only while the result is
        /// enumerated, and runs again on each new enumeration.
        /// </summary>
        public static IEnumerable<Position> ToMessagesPositions(this IEnumerable<RockFile> rocks, Func<Point, Point> localToGps)
        {
            foreach (var rock in rocks)
            {
                yield return rock.ToMessagesPosition(localToGps);
            }
        }
    }

    /// <summary>
    /// Tracks existing tile files laid out as baseDirectory/zoom/column/row+extension that lie over
    /// given areas, so those not rewritten can be deleted afterwards.
    /// </summary>
    class TileTrackerForDelete
    {
        private readonly string BaseDirectory;
        private readonly string Extension;
        private readonly int ZoomLevel;
        /// <summary>
        /// Maps a tile column to its set of pending rows; null means tracking is off, and both
        /// public methods then do nothing.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> TilesToDelete;
        private int FilesWritten;

        /// <summary>
        /// The first pass collects every tile in each area's bounding box; the second keeps only
        /// those whose file already exists.
        /// </summary>
        public TileTrackerForDelete(List<Rect> localAreas, string baseDirectory, int zoomLevel, string extension, Func<Point, Point> localToWebMercator)
        {
            // Maps a local point to Web Mercator metres, then to a pixel, then to a tile at
            // zoomLevel.
            System.Drawing.Point TileFromLocal(Point local) => TileSystem.PixelToTile(TileSystem.MetersToPixel(localToWebMercator(local), zoomLevel));
            this.BaseDirectory = baseDirectory;
            this.ZoomLevel = zoomLevel;
            this.Extension = extension;
            if (localAreas == null)
            {
                this.TilesToDelete = null;
                return;
            }

            this.TilesToDelete = new Dictionary<int, HashSet<int>>();
            System.Drawing.Point[] tilesRect = new System.Drawing.Point[4];
            foreach (var area in localAreas)
            {
                tilesRect[0] = TileFromLocal(area.TopLeft);
                tilesRect[1] = TileFromLocal(area.TopRight);
                tilesRect[2] = TileFromLocal(area.BottomRight);
                tilesRect[3] = TileFromLocal(area.BottomLeft);
                // Uniting zero-size rectangles gives the bounding box of the four corner tiles,
                // and the loops below include Right and Bottom. Example: corner tiles (10,20) and
                // (12,23) cover columns 10–12 and rows 20–23, 12 tiles.
                var tilesBounds = new System.Drawing.Rectangle(tilesRect[0], new System.Drawing.Size(0, 0));
                for (int i = 1; i < tilesRect.Length; i++)
                {
                    tilesBounds = System.Drawing.Rectangle.Union(tilesBounds, new System.Drawing.Rectangle(tilesRect[i], new System.Drawing.Size(0, 0)));
                }

                for (int x = tilesBounds.Left; x <= tilesBounds.Right; x++)
                {
                    if (!this.TilesToDelete.TryGetValue(x, out var rows))
                    {
                        rows = new HashSet<int>();
                        this.TilesToDelete.Add(x, rows);
                    }
                    for (int y = tilesBounds.Top; y <= tilesBounds.Bottom; y++)
                    {
                        if (!rows.Contains(y))
                        {
                            rows.Add(y);
                        }
                    }
                }
            }

            var zoomLevelAsString = U.InvariantCultureUtils.IntToString(zoomLevel);
            var fileWildCard = "*" + extension;
            // ToList is needed because entries are replaced while the keys are walked. A missing
            // column directory leaves that column with an empty set.
            foreach (var col in TilesToDelete.Keys.ToList())
            {
                var rows = this.TilesToDelete[col];
                var actuallyFound = new HashSet<int>();
                var colAsString = U.InvariantCultureUtils.IntToString(col);
                var dirAsString = Path.Combine(baseDirectory, zoomLevelAsString, colAsString);
                if (!Directory.Exists(dirAsString))
                {
                    TilesToDelete[col] = actuallyFound;
                    continue;
                }
                foreach (var filepath in Directory.EnumerateFiles(dirAsString, fileWildCard))
                {
                    var filenameAsString = Path.GetFileNameWithoutExtension(filepath);
                    // Files whose name is not an integer are ignored, as are rows outside the
                    // collected set.
                    if (U.InvariantCultureUtils.TryParseInt(filenameAsString, out int row))
                    {
                        if (rows.Contains(row))
                        {
                            actuallyFound.Add(row);
                        }
                    }
                }
                TilesToDelete[col] = actuallyFound;
            }
        }

        /// <summary>
        /// Crosses a tile off the pending set. The lock lets several writers report at once, and
        /// FilesWritten counts only tiles that were pending.
        /// </summary>
        public void FileWritten(System.Drawing.Point tile)
        {
            if (this.TilesToDelete == null)
            {
                return;
            }
            lock (this)
            {
                if (this.TilesToDelete.TryGetValue(tile.X, out var colHash) && colHash.Contains(tile.Y))
                {
                    colHash.Remove(tile.Y);
                    FilesWritten++;
                }
            }
        }

        /// <summary>
        /// Deletes every tile still pending and returns how many deletes did not throw; a failing
        /// delete is ignored. It takes no lock, so all FileWritten calls must have finished before
        /// it runs.
        /// </summary>
        public int DeleteNotWrittenTiles()
        {
            if (this.TilesToDelete == null)
            {
                return 0;
            }
            int deleted = 0;
            foreach (var col in this.TilesToDelete)
            {
                var dirpath = Path.Combine(this.BaseDirectory, U.InvariantCultureUtils.IntToString(this.ZoomLevel), U.InvariantCultureUtils.IntToString(col.Key));
                foreach (var row in col.Value)
                {
                    try
                    {
                        File.Delete(Path.Combine(dirpath, FormattableString.Invariant($"{row}{this.Extension}")));
                        deleted++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return deleted;
        }
    }
}
