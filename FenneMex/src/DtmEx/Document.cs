using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Point = System.Drawing.Point;

namespace FenneMex.DtmEx
{
    public enum DocumentMode
    {
        READONLY,
        /// <summary>Creates (or empties) the file; its areas can be read back too.</summary>
        WRITEONLY,
        READWRITE
    }

    [Flags]
    public enum MergeOptions
    {
        NONE = 0
    }

    public enum AddOptions
    {
        /// <summary>Every cell that holds a value in the added document replaces the cell here.</summary>
        OVERWRITE,
        /// <summary>A cell is replaced only when it holds no value or a higher (shallower) one.</summary>
        DEEPEST
    }

    /// <summary>
    /// A DTM file edited in place, the file backed counterpart of <see cref="Dtm.Document"/>
    /// (same format). The file holds the magic, the settings section (rtta: zisc zisa sdib), one
    /// aera section per area, the table of area records (d3ni) and a closing d3ni header that
    /// repeats the table's length, so the table is found from the end of the file. New areas are
    /// written over the table, which Flush writes again after the last area.
    /// </summary>
    public class Document : IDisposable
    {
        private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("PDS2000 DTM\0");

        public static readonly double Double_NaN = double.NaN;

        internal readonly TypedStream _File;
        private readonly DocumentMode _Mode;
        private readonly Action<string, string> _Log;
        // Where the areas end and the table of records starts.
        private long _AreasEnd;

        public DocumentSettings Settings { get; }

        public string Name => _File.Name;

        public List<Area> Areas { get; } = new List<Area>();

        public Dictionary<Point, Area> AreasByPositionGrid { get; } = new Dictionary<Point, Area>();

        /// <summary>
        /// WRITEONLY creates the file with the given settings; the other modes open an existing
        /// file and read its settings from it.
        /// </summary>
        public Document(string filepath, DocumentMode mode, DocumentSettings settings = null, Action<string, string> log = null)
            : this(new TypedStream(OpenFile(filepath, mode), filepath, TypedStream.Mode.NONE, -1), mode, settings, log)
        {
        }

        internal Document(TypedStream file, DocumentMode mode, DocumentSettings settings, Action<string, string> log)
        {
            _File = file;
            _Mode = mode;
            _Log = log;
            try
            {
                if (mode == DocumentMode.WRITEONLY)
                {
                    Settings = settings ?? throw new ArgumentNullException(nameof(settings));
                    uint[] words = settings.ToSectionBuffer();
                    _File.WriteArray(0, FileMagic, 0, FileMagic.Length);
                    _File.WriteArray(FileMagic.Length, words, 0, words.Length);
                    _AreasEnd = FileMagic.Length + 4 * words.Length;
                    Flush();
                }
                else
                {
                    Settings = DocumentSettings.Load(file);
                    LoadAreas();
                }
            }
            catch
            {
                _File.Dispose();
                throw;
            }
            _Log?.Invoke("DtmEx", $"{mode} {Name}: {Areas.Count} areas");
        }

        private static FileStream OpenFile(string filepath, DocumentMode mode)
        {
            switch (mode)
            {
                case DocumentMode.READONLY:
                    return new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                case DocumentMode.WRITEONLY:
                    return new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                default:
                    return new FileStream(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
        }

        private void LoadAreas()
        {
            Section last = Section.Load(_File, _File.Length - Section.HEADER_SIZE, false);
            if (last.Name != SectionName.d3ni || (last.Length & 0xf) != Section.SPECIALINFO_END)
                throw new ApplicationException($"No table of areas at the end of the DTM file {Name}");
            Section table = Section.Load(_File, last.Offset - Section.HEADER_SIZE - (last.Length & ~0xf), false);
            var records = new AreaRecord[table.ContentLength / AreaRecord.SizeExternal];
            _File.ReadArray(table.Offset + Section.HEADER_SIZE, records, 0, records.Length);
            _AreasEnd = table.Offset;
            foreach (AreaRecord record in records)
            {
                AddArea(new Area(this, record));
            }
        }

        private Area AddArea(Area area)
        {
            Areas.Add(area);
            AreasByPositionGrid[area.PositionGrid] = area;
            return area;
        }

        /// <summary>
        /// Appends an area at locationGrid (its lower-left cell) whose values are all NaN (0 for
        /// integer elements).
        /// </summary>
        public Area AddEmptyArea(Point locationGrid, DateTimeOffset timestamp, double zMin, double zMax)
        {
            if (AreasByPositionGrid.ContainsKey(locationGrid))
                throw new ApplicationException($"The DTM file {Name} already has an area at {locationGrid}");
            int n = Settings.AreaSurfaceSize;
            byte[] block;
            using (var ms = new MemoryStream(Settings.AreaSizeExternal))
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((uint)SectionName.aera);
                bw.Write(Settings.GetAreaPayloadSize());
                bw.Write((uint)SectionName.rtta);
                bw.Write(2 * (Section.HEADER_SIZE + 4));
                bw.Write((uint)SectionName.wrlb);
                bw.Write(4);
                bw.Write(locationGrid.Y);
                bw.Write((uint)SectionName.lclb);
                bw.Write(4);
                bw.Write(locationGrid.X);
                foreach (SectionName element in Settings.AreaElements)
                {
                    SectionType type = Section.Types[element];
                    bw.Write((uint)element);
                    bw.Write(n * element.GetElementSize());
                    for (int i = 0; i < n; i++)
                    {
                        if (type == SectionType.INT32) bw.Write(0);
                        else if (type == SectionType.FLOAT32) bw.Write(float.NaN);
                        else bw.Write(Double_NaN);
                    }
                }
                bw.Flush();
                block = ms.ToArray();
            }
            _File.WriteArray(_AreasEnd, block, 0, block.Length);
            var record = new AreaRecord
            {
                PositionGrid = locationGrid,
                Offset = _AreasEnd + Section.HEADER_SIZE,
                TimestampUnix = timestamp.ToUnixTimeSeconds(),
                ZMin = (float)zMin,
                ZMax = (float)zMax,
            };
            _AreasEnd += block.Length;
            return AddArea(new Area(this, record));
        }

        /// <summary>
        /// The LAVd value of the cell at a local coordinate, NaN where no area covers it.
        /// </summary>
        public double GetDepthAt(System.Windows.Point location)
        {
            var x = Settings.CoordinateToGridAndIndex(location.X);
            var y = Settings.CoordinateToGridAndIndex(location.Y);
            if (!AreasByPositionGrid.TryGetValue(new Point(x.GridCoord, y.GridCoord), out Area area))
                return Double_NaN;
            return area.GetContentXY<double>(SectionName.LAVd, x.IndexOffset, y.IndexOffset);
        }

        /// <summary>
        /// The areas of diff replace the areas at the same places here, cell by cell including
        /// the empty ones; areas not here yet are added.
        /// </summary>
        public void ApplyDiff(Document diff, MergeOptions options)
        {
            Merge(diff, (from, to) => true);
        }

        public void AddDocument(Document other, AddOptions options)
        {
            if (options == AddOptions.DEEPEST)
                Merge(other, (from, to) => !double.IsNaN(from) && (double.IsNaN(to) || from < to));
            else
                Merge(other, (from, to) => !double.IsNaN(from));
        }

        /// <summary>
        /// Copies the cells of other's areas for which take(other's LAVd, this LAVd) holds, in
        /// every element both documents have.
        /// </summary>
        private void Merge(Document other, Func<double, double, bool> take)
        {
            if (other.Settings.AreaSize != Settings.AreaSize || other.Settings.Grid != Settings.Grid)
                throw new ApplicationException($"Cannot merge {other.Name} (grid {other.Settings.Grid}, area size {other.Settings.AreaSize}) into {Name} (grid {Settings.Grid}, area size {Settings.AreaSize})");
            int n = Settings.AreaSurfaceSize;
            double[] from = new double[n];
            double[] to = new double[n];
            bool[] taken = new bool[n];
            SectionName[] common = Settings.AreaElements.Where(other.Settings.AreaElements.Contains).ToArray();
            foreach (Area source in other.Areas)
            {
                if (!AreasByPositionGrid.TryGetValue(source.PositionGrid, out Area target))
                    target = AddEmptyArea(source.PositionGrid, DateTimeOffset.FromUnixTimeSeconds(source.TimestampUnix), source.ZMin, source.ZMax);
                source.GetContent(SectionName.LAVd, from, 0, n);
                target.GetContent(SectionName.LAVd, to, 0, n);
                double zMin = Double_NaN, zMax = Double_NaN;
                for (int i = 0; i < n; i++)
                {
                    taken[i] = take(from[i], to[i]);
                    double z = taken[i] ? from[i] : to[i];
                    if (!double.IsNaN(z))
                    {
                        if (!(zMin <= z)) zMin = z;
                        if (!(zMax >= z)) zMax = z;
                    }
                }
                foreach (SectionName element in common)
                {
                    int size = element.GetElementSize();
                    byte[] fromBytes = new byte[n * size];
                    byte[] toBytes = new byte[n * size];
                    source.GetContent(element, fromBytes, 0, fromBytes.Length);
                    target.GetContent(element, toBytes, 0, toBytes.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (taken[i]) Buffer.BlockCopy(fromBytes, i * size, toBytes, i * size, size);
                    }
                    target.SetContent(element, toBytes, 0, toBytes.Length);
                }
                target.Record.ZMin = (float)zMin;
                target.Record.ZMax = (float)zMax;
                target.Record.TimestampUnix = Math.Max(target.Record.TimestampUnix, source.TimestampUnix);
            }
        }

        /// <summary>
        /// Writes the table of area records after the last area and flushes the file.
        /// </summary>
        public void Flush()
        {
            if (_Mode == DocumentMode.READONLY)
                return;
            int tableLength = Areas.Count * (int)AreaRecord.SizeExternal;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((uint)SectionName.d3ni);
                bw.Write(tableLength | Section.SPECIALINFO_DATA);
                foreach (Area area in Areas)
                {
                    area.Record.ToBinaryWriter(bw);
                }
                bw.Write((uint)SectionName.d3ni);
                bw.Write((tableLength + Section.HEADER_SIZE) | Section.SPECIALINFO_END);
                bw.Flush();
                byte[] bytes = ms.ToArray();
                _File.WriteArray(_AreasEnd, bytes, 0, bytes.Length);
                _File.SetLength(_AreasEnd + bytes.Length);
            }
            _File.Flush();
        }

        public void Dispose()
        {
            try
            {
                Flush();
            }
            finally
            {
                _File.Dispose();
            }
        }

        /// <summary>
        /// Opens a .dtm file, or the first entry of a .zip file, read-only.
        /// </summary>
        public static Document AutoLoadReadOnly(string filepath)
        {
            if (filepath.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                return OpenMemoryCacheFromZipReadOnly(filepath);
            return new Document(filepath, DocumentMode.READONLY);
        }

        /// <summary>
        /// Reads the first entry of a ZIP file into memory and opens it read-only.
        /// </summary>
        public static Document OpenMemoryCacheFromZipReadOnly(string zipFilePath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    var ms = new MemoryStream();
                    using (Stream s = entry.Open())
                    {
                        s.CopyTo(ms);
                    }
                    return new Document(new TypedStream(ms, Path.Combine(zipFilePath, entry.FullName), TypedStream.Mode.NONE, -1), DocumentMode.READONLY, null, null);
                }
            }
            throw new ApplicationException($"OpenMemoryCacheFromZipReadOnly: no DTM in the empty ZIP file {zipFilePath}");
        }

        /// <summary>
        /// The local bounds of every area of a .dtm (or the first entry of a .zip) file.
        /// </summary>
        public static List<Rect> AutoLoadAreaBoundingRectangles(string filepath)
        {
            using (Document doc = AutoLoadReadOnly(filepath))
            {
                return doc.Areas.Select(area => doc.Settings.GridLocationToAreaBoundsSimple(area.PositionGrid)).ToList();
            }
        }
    }
}
