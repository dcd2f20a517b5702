using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenneMex.DtmEx
{
    /// <summary>
    /// A section of a DTM file read from a <see cref="TypedStream"/>: an 8-byte header (name,
    /// length of the content) followed by the content, which is either child sections or a payload.
    /// </summary>
    public class Section
    {
        public const int HEADER_SIZE = 8;

        /// <summary>
        /// The low four bits of a d3ni length tell a table of area records (9) from the closing
        /// header that repeats the table's length (8).
        /// </summary>
        internal const int SPECIALINFO_DATA = 0x9;
        internal const int SPECIALINFO_END = 0x8;

        public static readonly IReadOnlyDictionary<SectionName, SectionType> Types = new Dictionary<SectionName, SectionType>
        {
            { SectionName.rtta, SectionType.CONTAINER },
            { SectionName.zisc, SectionType.FLOAT64 },
            { SectionName.zisa, SectionType.INT32 },
            { SectionName.sdib, SectionType.SECTION_NAMES },
            { SectionName.aera, SectionType.CONTAINER },
            { SectionName.wrlb, SectionType.INT32 },
            { SectionName.lclb, SectionType.INT32 },
            { SectionName.MUNi, SectionType.INT32 },
            { SectionName.LAVd, SectionType.FLOAT64 },
            { SectionName.VDSd, SectionType.FLOAT64 },
            { SectionName.NIMd, SectionType.FLOAT64 },
            { SectionName.NMXf, SectionType.FLOAT32 },
            { SectionName.NMYf, SectionType.FLOAT32 },
            { SectionName.XAMd, SectionType.FLOAT64 },
            { SectionName.XMXf, SectionType.FLOAT32 },
            { SectionName.XMYf, SectionType.FLOAT32 },
            { SectionName.d3ni, SectionType.SPECIALINFO },
        };

        public SectionName Name { get; private set; }
        public SectionType Type { get; private set; }
        /// <summary>The length as stored in the header.</summary>
        public int Length { get; private set; }
        /// <summary>The offset of the header in the file.</summary>
        public long Offset { get; private set; }
        public List<Section> Items { get; private set; }

        // Where the payload is read from: the file, or a copy made while loading.
        private TypedStream _Source;
        private long _PayloadOffset;

        public int ContentLength
        {
            get
            {
                if (Type != SectionType.SPECIALINFO) return Length;
                return (Length & 0xf) == SPECIALINFO_END ? 0 : Length & ~0xf;
            }
        }

        public long NextOffset => Offset + HEADER_SIZE + ContentLength;

        /// <summary>
        /// Reads the section whose header is at offset. With recursive, the children of containers
        /// are read as well and every payload is copied into memory, so the file is read once from
        /// front to back (as a zip entry must be).
        /// </summary>
        public static Section Load(TypedStream file, long offset, bool recursive)
        {
            Section s = new Section
            {
                Offset = offset,
                Name = file.Read<SectionName>(offset),
                Length = file.Read<int>(offset + 4),
                _Source = file,
                _PayloadOffset = offset + HEADER_SIZE,
            };
            if (!Types.TryGetValue(s.Name, out SectionType type))
                throw new ApplicationException($"Unknown section {(uint)s.Name:X8} at offset {offset} in {file.Name}");
            s.Type = type;
            if (s.Length < 0 || s.NextOffset > file.Length)
                throw new ApplicationException($"Invalid length {s.Length} of section {s.Name} at offset {offset} in {file.Name}");
            if (recursive)
            {
                if (type == SectionType.CONTAINER)
                {
                    s.Items = new List<Section>();
                    for (long o = s._PayloadOffset; o < s.NextOffset; o = s.Items.Last().NextOffset)
                        s.Items.Add(Load(file, o, true));
                }
                else
                {
                    byte[] payload = new byte[s.ContentLength];
                    file.ReadArray(s._PayloadOffset, payload, 0, payload.Length);
                    s._Source = new TypedStream(new MemoryStream(payload), file.Name, TypedStream.Mode.NONE, payload.Length);
                    s._PayloadOffset = 0;
                }
            }
            return s;
        }

        public Section GetItemByName(SectionName name)
        {
            Section item = Items?.FirstOrDefault(x => x.Name == name);
            if (item == null)
                throw new ApplicationException($"Section {Name} at offset {Offset} has no {name}");
            return item;
        }

        public T ReadPayload<T>() where T : unmanaged
        {
            return _Source.Read<T>(_PayloadOffset);
        }

        public unsafe T[] ReadPayloadArray<T>() where T : unmanaged
        {
            T[] values = new T[ContentLength / sizeof(T)];
            _Source.ReadArray(_PayloadOffset, values, 0, values.Length);
            return values;
        }
    }
}
