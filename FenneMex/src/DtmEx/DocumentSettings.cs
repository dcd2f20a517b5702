/*
 * Describes the layout shared by all areas of a DTM document: the points per area side (zisa), the
 * grid spacing (zisc) and the ordered element sections of an area (sdib). From these it derives
 * and caches the byte offset of each element's payload inside an area and an area's total external
 * size, which Area uses to address the file. Load checks two header constants, reads those three
 * items from the root section at byte 12 and leaves the stream positioned after that section. The
 * file and ZIP overloads only open a stream and delegate to it. ToSectionBuffer writes the same
 * three items back as a buffer of 32-bit words.
 */
using Newtonsoft.Json;
using FenneMex.Json;
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;

namespace FenneMex.DtmEx
{
    /// <summary>
    /// DocumentSettings is the massive and read-off-only data identified
    /// by the following DTM v2.0 sections: zisc zisa sdib.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DocumentSettings
    {
        private Dictionary<SectionName, int> _AreaPayloadOffset;

        private static SectionName SectionNameOfString(string name)
        {
            // Packs the first four characters into a uint with the first character in the lowest
            // byte. A string shorter than four characters throws IndexOutOfRangeException.
            return (SectionName)((uint)name[0] | ((uint)name[1] << 8) | ((uint)name[2] << 16) | ((uint)name[3] << 24));
        }


        /// <summary>
        /// The number of points in each Area in both directions.
        /// </summary>
        [JsonProperty]
        [DefaultValue(64)]
        public int AreaSize { get; private set; }

        /// <summary>
        /// The number of points in each Area <see cref="AreaSize"/>².
        /// </summary>
        public int AreaSurfaceSize
        {
            get => AreaSize * AreaSize;
        }

        /// <summary>
        /// Coordinates are set on major grid cells.
        /// </summary>
        [JsonProperty]
        [DefaultValue(1.0)]
        public double Grid { get; internal set; }

        [JsonProperty]
        [JsonDefaultValue("['LAVd']", typeof(SectionName[]), null)]
        public SectionName[] AreaElements { get; private set; }


        public Dictionary<SectionName, int> AreaPayloadOffset
        {
            get
            {
                if (_AreaPayloadOffset == null)
                {
                    // The offsets are computed once and cached. They start after the 32-byte
                    // attribute block, and each element then takes its header plus AreaSurfaceSize
                    // values. With AreaSize 64 and one 8-byte element, that element starts at 32
                    // and the next would start at 32 + HEADER_SIZE + 32768. A repeated element
                    // name makes Add throw ArgumentException.
                    int n = AreaElements.Length;
                    var elementsOffset = new Dictionary<SectionName, int>();
                    int offset = Area.ATTRIBUTES_SIZE_EXTERNAL; // HEADER + 2 * ("Size" : 8).
                    int areaSize = (AreaSurfaceSize);
                    for (int i = 0; i < n; i++)
                    {
                        SectionName element = AreaElements[i];
                        elementsOffset.Add(
                            value: offset,
                            key: element
                        );
                        offset += Section.HEADER_SIZE + areaSize * element.GetElementSize();
                    }
                    _AreaPayloadOffset = elementsOffset;
                }

                return _AreaPayloadOffset;
            }
        }

        public int AreaSizeExternal
        {
            get
            {
                // -1 marks the size as not yet computed.
                if (_AreaSizeExternal < 0)
                {
                    _AreaSizeExternal = Section.HEADER_SIZE + GetAreaPayloadSize();
                }
                return _AreaSizeExternal;
            }
        }
        private int _AreaSizeExternal = -1;

        public DocumentSettings(
            int areaSize,
            double grid,
            SectionName[] areaElements
        )
        {
            AreaSize = areaSize;
            Grid = grid;
            AreaElements = areaElements;
        }

        public uint[] ToSectionBuffer()
        {
            // n counts the words after the rtta name and length: 9 for the three items plus one
            // per element. With one element, n is 10, the buffer holds 12 words and buffer[1] is
            // 40.
            int n = 9 + this.AreaElements.Length;
            uint[] buffer = new uint[n + 2]; // Two 4-byte blobs in the header buffer.
            buffer[0] = (uint)SectionName.rtta;
            buffer[1] = (uint)(4 * n);
            buffer[2] = (uint)SectionName.zisc;
            buffer[3] = 8;
            // The double's bits are stored low word first, then high word.
            var zisc = BitConverter.DoubleToInt64Bits(Grid);
            buffer[4] = (uint)(zisc & 0xffffffff);
            buffer[5] = (uint)((zisc >> 32) & 0xffffffff);
            buffer[6] = (uint)SectionName.zisa;
            buffer[7] = 4;
            buffer[8] = (uint)AreaSize;
            buffer[9] = (uint)SectionName.sdib;
            buffer[10] = (uint)(4 * AreaElements.Length);
            for (int i = 0; i < AreaElements.Length; i++)
            {
                buffer[11 + i] = (uint)AreaElements[i];
            }
            return buffer;
        }


        public int GetAreaPayloadSize()
        {
            // This gives the same total that the AreaPayloadOffset loop reaches after its last
            // element: 32 plus each element's header and payload.
            int size = Area.ATTRIBUTES_SIZE_EXTERNAL;
            int area = (AreaSize * AreaSize);
            foreach (SectionName type in AreaElements)
                size += Section.HEADER_SIZE + (type.GetElementSize() * area);
            return size;
        }

        internal static DocumentSettings Load(TypedStream file)
        {
            // Both constants are checked before anything else is read; a mismatch throws
            // ApplicationException naming the file.
            if (file.Read<ulong>(0) != 2319406791656686672ul)
                throw new ApplicationException($"Invalid header 1 in the DTM file {file.Name}");
            if (file.Read<uint>(8) != 5067844u)
                throw new ApplicationException($"Invalid header 2 in the DTM file {file.Name}");

            // The root section starts at byte 12, right after the 8-byte and 4-byte constants.
            Section root = Section.Load(file, 12, true);
            double zisc = root.GetItemByName(SectionName.zisc).ReadPayload<double>();
            int zisa = root.GetItemByName(SectionName.zisa).ReadPayload<int>();
            SectionName[] payloadSections = root.GetItemByName(SectionName.sdib).ReadPayloadArray<SectionName>();

            DocumentSettings settings = new DocumentSettings(zisa, zisc, payloadSections);

            // Leaves the stream positioned at the end of the root section.
            file.Position = root.NextOffset;
            return settings;
        }
        
        public static DocumentSettings Load(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            using (TypedStream file = new TypedStream(s, entry.FullName, TypedStream.Mode.LEAVE_OPEN | TypedStream.Mode.EMULATE_POSITION, entry.Length))
            {
                return Load(file);
            }
        }

        public static DocumentSettings LoadFromFile(string filepath)
        {
            // The file is opened read-only while other handles may still read, write or delete it.
            using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (TypedStream file = new TypedStream(fs, filepath, TypedStream.Mode.LEAVE_OPEN, -1))
            {
                return Load(file);
            }
        }

        public static DocumentSettings LoadFromFirstEntryInZip(string zipFilePath)
        {
            using (ZipArchive wrapper = ZipFile.OpenRead(zipFilePath))
            {
                // Only the first entry is read; an archive with no entries falls through to the
                // exception.
                foreach (ZipArchiveEntry entry in wrapper.Entries)
                {
                    return Load(entry);
                }
            }
            throw new ApplicationException($"LoadFromFirstEntryInZip: Cannot read settings from an empty ZIP file {zipFilePath}");
        }

        /// <summary>
        /// Returns the Grid and index number for a specified coordinate component.
        /// </summary>
        /// <param name="coordinate">X-axis or Y-axis.</param>
        /// <returns>Grid coordinate, index offset inside of the Area, local coordinate offset.</returns>
        public (int GridCoord, int IndexOffset, double LocalCoord) CoordinateToGridAndIndex(double coordinate)
        {
            // With Grid 1.0 and AreaSize 64, coordinate 70.2 gives gridCx 69.7, gridC 70, grid 64,
            // index 6 and local -0.3. Math.Round rounds .5 ties to the even integer.
            var gridCx = (coordinate / Grid) - 0.5;  // Point.X.. of the first cell in the grid
            int gridC = (int)Math.Round(gridCx);
            // Negative cells map to the area below them.
            int grid = (int)Math.Floor((double)gridC / AreaSize) * AreaSize;
            int index = gridC - grid;
            return (grid, index, (gridCx - gridC) * Grid);
        }

        /// <summary>
        /// Returns the rectangle which surronds the Area with upper-left corner c in Grid coordinates.
        /// </summary>
        /// <param name="gridLocation"></param>
        /// <returns></returns>
        public Rect GridLocationToAreaBoundsSimple(System.Drawing.Point gridLocation)
        {
            // Unlike Area.LocalBounds, there is no half-cell offset: location (64, 0) with Grid
            // 2.0 and AreaSize 64 gives x 128 and side 128.
            double grid = Grid;
            double side = grid * AreaSize;
            return new Rect(gridLocation.X * grid, gridLocation.Y * grid, side, side);
        }
    }
}
