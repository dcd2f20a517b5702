/*
 * Reads recorded vessel tracks from a directory of plain or gzip-compressed text files. Each line
 * holds a millisecond timestamp, a latitude and a longitude, and each position is converted to
 * local coordinates through an ITransform. ScanDirectory opens the files in name order, yields
 * points lazily, and logs each file's point count or read failure through the given callback.
 * SpeedKnotsOf derives the speed between two points, and SparsePoints thins a sequence to a
 * minimum time spacing.
 */
using FenneMex.GeoTransform;
using FenneMex.MapData;
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using FileInfo = System.IO.FileInfo;

namespace FenneMex.MapServer
{
    [System.Diagnostics.DebuggerDisplay("PartialUpdateScan {VesselName};{DirectoryIndex};{FileIndex}")]
    public readonly struct VesselTrackPoint
    {
        public readonly DateTime TimestampUtc;
        public readonly System.Windows.Point Location;

        private static readonly char[] COMMAS = new char[] { ',' };

        /// <summary>
        /// Yields one point per line that has at least three comma-separated fields which all
        /// parse; other lines are skipped without notice. Splitting into at most four fields leaves
        /// anything after the third comma in parts[3], which is ignored.
        /// </summary>
        static IEnumerable<VesselTrackPoint> ReadStream(Stream fin, ITransform transform)
        {
            using (var sr = new StreamReader(fin))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (line == null)
                        break;
                    var parts = line.Split(COMMAS, 4);
                    if (parts.Length < 3)
                        continue;
                    if (!InvariantCultureUtils.TryParseInt64(parts[0], out long unix_ms))
                        continue;
                    if (!InvariantCultureUtils.TryParseFloat(parts[1], out double lat))
                        continue;
                    if (!InvariantCultureUtils.TryParseFloat(parts[2], out double lon))
                        continue;
                    // Longitude goes in as X and latitude as Y before transforming, so the line
                    // "0,60.1,5.3" gives the GPS point (5.3, 60.1).
                    var loc = transform.GpsToLocal(new System.Windows.Point(lon, lat));

                    var t = Time.FromJavascript(unix_ms);
                    var p = new VesselTrackPoint(t, loc);
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Opens the file for reading while letting other handles keep writing, renaming or
        /// deleting it, so a track that is still being recorded can be read.
        /// </summary>
        internal static FileStream OpenReadShared(string filepath)
        {
            return FileUtils.NewFileStream(filepath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
        }

        public VesselTrackPoint(DateTime timestampUtc, Point location)
        {
            this.TimestampUtc = timestampUtc;
            this.Location = location;
        }

        /// <summary>
        /// Divides distance in local metres by the absolute time difference and turns m/s into
        /// knots (1852 m an hour). Equal timestamps give infinity or NaN.
        /// </summary>
        public double SpeedKnotsOf(VesselTrackPoint p2)
        {
            var delta_m = Location.DistanceOf(p2.Location);
            var delta_time = Math.Abs(p2.TimestampUtc.Subtract(TimestampUtc).TotalSeconds);

            // Points 1852 m apart over 3600 s give 1 knot.
            return (delta_m / delta_time) * 3600.0 / 1852.0;
        }

        private const string LOG_TRACKFILE = "TrackFile";

        /// <summary>
        /// Yields every point of every .txt and .txt.gz file in dirpath, in name order; files with
        /// other names are skipped silently. As the method is an iterator, nothing is opened until
        /// enumeration starts. A file's count is logged only once its points have been read to the
        /// end or a read error has stopped it.
        /// </summary>
        public static IEnumerable<VesselTrackPoint> ScanDirectory(string dirpath, ITransform transform,
            Action<string, string> Log)
        {
            var vesselDir = new DirectoryInfo(dirpath);
            var dfis = vesselDir.EnumerateFiles().ToList();
            // Names are compared without their last extension, so "a.txt.gz" sorts as "a.txt";
            // string.Compare here uses the current culture.
            dfis.Sort(delegate (FileInfo a, FileInfo b)
            {
                var sa = Path.GetFileNameWithoutExtension(a.Name);
                var sb = Path.GetFileNameWithoutExtension(b.Name);
                return string.Compare(sa, sb);
            });

            foreach (var fi in dfis)
            {
                var point_count = 0;
                Stream fin = null;
                try
                {
                    if (fi.Name.EndsWith(".txt", StringComparison.InvariantCultureIgnoreCase))
                    {
                        fin = OpenReadShared(fi.FullName);
                    }
                    else if (fi.Name.EndsWith(".txt.gz", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var fin2 = OpenReadShared(fi.FullName);
                        try
                        {
                            // With leaveOpen false, disposing the GZip stream also closes fin2, so
                            // fin2 needs disposing here only when construction fails.
                            fin = new GZipStream(fin2, CompressionMode.Decompress, false);
                        }
                        catch (Exception)
                        {
                            fin2.Dispose();
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(
                        LOG_TRACKFILE, $"Cannot read {fi.FullName} because: {Utils.InnermostMessage(ex)}");
                    continue;
                }
                if (fin != null)
                {
                    using (fin)
                    using (var points = ReadStream(fin, transform).GetEnumerator())
                    {
                        // A read error (e.g. a truncated .txt.gz) is logged and ends this file only.
                        while (true)
                        {
                            // MoveNext is wrapped apart from yield return because C# doesn't allow
                            // yield return inside a try block that has a catch.
                            try
                            {
                                if (!points.MoveNext())
                                    break;
                            }
                            catch (Exception ex)
                            {
                                Log(LOG_TRACKFILE, $"Cannot read {fi.FullName} because: {Utils.InnermostMessage(ex)}");
                                break;
                            }
                            ++point_count;
                            yield return points.Current;
                        }
                    }
                    Log(LOG_TRACKFILE, $"{fi.FullName}: read {point_count} points.");
                }
            }
        }
    }

    public static class VesselTrackPointExtensions
    {
        /// <summary>
        /// Keeps a point only when it is at least minimumTimeBetweenPointsMs after the last kept
        /// point, comparing ticks. With 1000 ms and points at 0.0, 0.4, 1.2, 1.5 and 2.3 s, the
        /// kept ones are 0.0, 1.2 and 2.3 s. The first point is compared against tick 0, so any
        /// ordinary timestamp passes. A point earlier than the last kept one is dropped.
        /// </summary>
        public static IEnumerable<VesselTrackPoint> SparsePoints(this IEnumerable<VesselTrackPoint> points,
            int minimumTimeBetweenPointsMs)
        {
            var min_delta_ticks = TimeSpan.TicksPerMillisecond * minimumTimeBetweenPointsMs;
            var last_ts = 0L;
            foreach (var p in points)
            {
                var ts = p.TimestampUtc.Ticks;
                if ((ts - last_ts) < min_delta_ticks)
                    continue;
                last_ts = ts;
                yield return p;
            }
        }
    }
}
