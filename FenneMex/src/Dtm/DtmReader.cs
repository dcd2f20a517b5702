/*
 * Parses a binary file made of sections. Each section has an 8-byte header: a four-character ASCII
 * name followed by a 32-bit length. The name is looked up in a fixed descriptor table to get the
 * section type, and that type selects how the content is decoded into the section's int, float,
 * byte, name or special-info lists. Container sections hold nested sections and are read
 * recursively. Special-info headers pack a type code into the low four bits of the length. The
 * lazy option skips numeric and byte payloads by seeking past them. The reader closes the stream
 * only when it was given ownership.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace FenneMex.Dtm
{
    class DtmReader : IDisposable
    {
        /// <summary>
        /// `TAKE_STREAM_OWNERSHIP` makes `Dispose` close the underlying stream. With `NONE`, the
        /// caller keeps responsibility for the stream.
        /// </summary>
        [Flags]
        public enum Options
        {
            NONE = 0,
            TAKE_STREAM_OWNERSHIP = 0x01
        };

        /// <summary>
        /// `LAZY` makes INT32, FLOAT32, FLOAT64 and BYTE sections seek past their content and stay
        /// unloaded. Container, section-name and special-info sections are still parsed.
        /// `FORCE_RELOAD` re-parses sections already marked loaded.
        /// </summary>
        [Flags]
        public enum ReadOptions
        {
            NORMAL = 0x00,
            LAZY = 0x01, /* skip optional parsing steps */
            LAZY_RELOAD = 0x02,
            FORCE_RELOAD = 0x04,
        };

        public class Descriptor
        {
            public readonly TypeSection Type;
            public readonly string Name;

            public Descriptor(TypeSection type, string name)
            {
                Type = type;
                Name = name;
            }
        }

        /// <summary>
        /// `ReadSection` needs an exact name match here and throws for any name not listed, so a
        /// new section kind must be added to this table before files containing it can be read.
        /// </summary>
        private static readonly Descriptor[] Descriptors = {
            new Descriptor(TypeSection.CONTAINER, "rtta"),
            new Descriptor(TypeSection.FLOAT64, "zisc"), /* 3d-resolution */
            new Descriptor(TypeSection.INT32, "zisa"), /* 3d-areasize */
            new Descriptor(TypeSection.SECTION_NAMES, "sdib"),
            new Descriptor(TypeSection.CONTAINER, "aera"), /* each subsection describes an "Area" */
            new Descriptor(TypeSection.INT32, "wrlb"),
            new Descriptor(TypeSection.INT32, "lclb"),
            new Descriptor(TypeSection.INT32, "MUNi"), /* arbitrary data */
            new Descriptor(TypeSection.FLOAT64, "LAVd"), /* arbitrary data: double[] */
            new Descriptor(TypeSection.FLOAT64, "VDSd"), /* arbitrary data: double[] */
            new Descriptor(TypeSection.FLOAT64, "NIMd"), /* arbitrary data: double[] */
            new Descriptor(TypeSection.FLOAT32, "NMXf"), /* arbitrary data: float[]  */
            new Descriptor(TypeSection.FLOAT32, "NMYf"), /* arbitrary data: float[]  */
            new Descriptor(TypeSection.FLOAT64, "XAMd"), /* arbitrary data: double[] */
            new Descriptor(TypeSection.FLOAT32, "XMXf"), /* arbitrary data: float[]  */
            new Descriptor(TypeSection.FLOAT32, "XMYf"), /* arbitrary data: float[]  */
            new Descriptor(TypeSection.SPECIALINFO, "d3ni")
        };

        /// <summary>
        /// Scratch buffer shared by every `_ReadToBuffer` call. Its contents are overwritten by the
        /// next read, so each caller must decode the bytes before reading again.
        /// </summary>
        private byte[] _Buffer = new byte[4];

        private readonly Stream _stream;
        private readonly Options _Options;
        const int SECTION_NAME_LENGTH = 4;

        /// <summary>
        /// These are the low-nibble codes in a special-info length: 0x9 marks a header followed by
        /// records, and 0x8 marks the closing header with no content.
        /// </summary>
        const int TYPE_DATA = 0x9;
        const int TYPE_END = 0x8;

        const int TYPE_MASK = 0xf;

        public DtmReader(Stream stream, Options options)
        {
            _stream = stream;
            _Options = options;
        }
        /// <summary>
        /// Seeks to the content, which starts right after the 8-byte header, and computes where it
        /// ends. For example, a header at offset 100 with length 24 gives content from 108 to 132.
        /// The section is then filled according to its type. Content is decoded only when the
        /// section is not yet loaded or a reload is forced.
        /// </summary>
        internal void ReadSectionContent(Section r, ReadOptions options)
        {
            HeaderSection header = r.Header;

            long  begin = r.Header.Position + HeaderSection.SIZE;
            _stream.Seek(begin,  SeekOrigin.Begin);
            long end = begin + r.Header.Length;


            bool isLazy = (options & ReadOptions.LAZY) != 0;
            bool forceReload = (options & ReadOptions.FORCE_RELOAD) != 0;
            bool shouldLoad = !r.IsLoaded || forceReload;

            switch (header.Type)
            {
                case TypeSection.CONTAINER:
                    if (shouldLoad)
                    {
                        // A fresh child list replaces any earlier one. Each child is read through
                        // `ReadSection` with the same options, so nesting recurses to any depth.
                        r.Children = new List<Section>();

                        // The loop stops at the container's end offset, or earlier when a child
                        // header cannot be read.
                        while (_stream.Position < end)
                        {
                            var child = ReadSection(options);
                            if (child == null)
                            {
                                break;
                            }
                            r.Children.Add(child);
                        }
                        r.IsLoaded = true;
                    }
                    break;
                case TypeSection.INT32:
                    if (isLazy)
                    {
                        // Seeking to `end` keeps the stream aligned on the next header while
                        // leaving `IsLoaded` false.
                        _stream.Seek(end, SeekOrigin.Begin);
                    }
                    else if (shouldLoad)
                    {
                        byte[] buffer = _ReadToBuffer(header.Length);
                        // Integer division drops trailing bytes: a length of 10 yields 2 values.
                        int count = header.Length / 4;
                        // An existing list is cleared and reused on reload instead of being
                        // reallocated.
                        if (r._Int32s == null)
                        {
                            r._Int32s = new List<int>(count);
                        }
                        else
                        {
                            r._Int32s.Clear();
                        }

                        for (int i = 0; i < count; i++)
                            r._Int32s.Add(BitConverter.ToInt32(buffer, i * 4));

                        r.IsLoaded = true;
                    }
                    break;
                case TypeSection.FLOAT32:
                    if (isLazy)
                    {
                        _stream.Seek(end, SeekOrigin.Begin);
                    }
                    else if (shouldLoad)
                    {
                        byte[] buffer = _ReadToBuffer(header.Length);
                        int count = header.Length / 4;
                        if (r._Floats == null)
                        {
                            r._Floats = new List<double>(count);
                        }
                        else
                        {
                            r._Floats.Clear();
                        }

                        for (int i = 0; i < count; i++)
                            r._Floats.Add((double)BitConverter.ToSingle(buffer, i * 4));

                        r.IsLoaded = true;
                    }
                    break;
                case TypeSection.FLOAT64:
                    if (isLazy)
                    {
                        _stream.Seek(end, SeekOrigin.Begin);
                    }
                    else if (shouldLoad)
                    {
                        byte[] buffer = _ReadToBuffer(header.Length);
                        // FLOAT64 values are 8 bytes each, so a length of 24 gives 3 doubles.
                        int count = header.Length / 8;
                        if (r._Floats == null)
                        {
                            r._Floats = new List<double>(count);
                        }
                        else
                        {
                            r._Floats.Clear();
                        }

                        for (int i = 0; i < count; i++)
                            r._Floats.Add(BitConverter.ToDouble(buffer, i * 8));

                        r.IsLoaded = true;
                    }
                    break;
                case TypeSection.BYTE:
                    if (isLazy)
                    {
                        _stream.Seek(end, SeekOrigin.Begin);
                    }
                    else if (shouldLoad)
                    {
                        // `ReadBytes` allocates a new array, so the stored bytes are not
                        // overwritten by later reads, unlike the shared `_Buffer`.
                        r._Bytes = ReadBytes(header.Length);
                        r.IsLoaded = true;
                    }

                    break;
                case TypeSection.SECTION_NAMES:
                    if (shouldLoad)
                    {
                        byte[] buffer = _ReadToBuffer(header.Length);
                        // Each name takes exactly four ASCII bytes with no terminator, so a
                        // 12-byte section holds 3 names.
                        int count = header.Length / SECTION_NAME_LENGTH;
                        if (r.SectionNames == null)
                        {
                            r.SectionNames = new List<string>(count);
                        }
                        else
                        {
                            r.SectionNames.Clear();
                        }

                        for (int i = 0; i < count; i++)
                            r.SectionNames.Add(Encoding.ASCII.GetString(buffer, SECTION_NAME_LENGTH * i, SECTION_NAME_LENGTH));

                        r.IsLoaded = true;
                    }
                    break;
                case TypeSection.SPECIALINFO:
                    if (shouldLoad)
                    {
                        // The low four bits hold the record type and the remaining bits the
                        // content size. For example, a length of 0x49 gives type 9 (data) and size
                        // 0x40 (64 bytes).
                        int type = header.Length & TYPE_MASK;
                        int size = header.Length & ~TYPE_MASK;

                        int count = size / AreaInfo.SIZE;
                        // The closing header only repeats the length, with no content after it.
                        byte[] buffer = type == TYPE_END ? null : _ReadToBuffer(size);

                        switch (type)
                        {
                            case TYPE_END:
                                break;

                            case TYPE_DATA:
                                if (r.SpecialInfos == null)
                                {
                                    r.SpecialInfos = new List<AreaInfo>(count);
                                }
                                else
                                {
                                    r.SpecialInfos.Clear();
                                }

                                // Each record is decoded at `i * AreaInfo.SIZE`, with eight 4-byte
                                // fields at offsets 0 through 28 in the order Ygrid, Xgrid, Area,
                                // Unknown1, timestamp, Unknown3, ZMin and ZMax.
                                for (int i = 0; i < count; i++)
                                {
                                    int offset = i * AreaInfo.SIZE;
                                    AreaInfo ai = new AreaInfo();
                                    ai.Ygrid = BitConverter.ToInt32(buffer, offset);
                                    ai.Xgrid = BitConverter.ToInt32(buffer, offset + 4);
                                    ai.Area = BitConverter.ToInt32(buffer, offset + 8);
                                    ai.Unknown1 = BitConverter.ToInt32(buffer, offset + 12);
                                    ai.TimestampUnix = BitConverter.ToUInt32(buffer, offset + 16);
                                    ai.Unknown3 = BitConverter.ToInt32(buffer, offset + 20);
                                    ai.ZMin = BitConverter.ToSingle(buffer, offset + 24);
                                    ai.ZMax = BitConverter.ToSingle(buffer, offset + 28);

                                    r.SpecialInfos.Add(ai);
                                }
                                break;

                            // Any low-nibble code other than 8 or 9 is rejected, and the header
                            // offset is reported.
                            default:
                                throw new ApplicationException(string.Format("Unknown special section type {0} at offset {1}", type, header.Position));
                        }

                        r.IsLoaded = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns a newly allocated array of length `n` filled by a single stream read.
        /// </summary>
        public byte[] ReadBytes(int n)
        {
            byte[] buffer = new byte[n];
            _stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        public long Position => _stream.Position;
        public long Length => _stream.Length;


        public int ReadInt32()
        {
            return BitConverter.ToInt32(_ReadToBuffer(4), 0);
        }

        public uint ReadUInt32()
        {
            return BitConverter.ToUInt32(_ReadToBuffer(4), 0);
        }


        /// <summary>
        /// Reads one byte at a time and stops at the first zero byte, which is consumed but not
        /// included in the result. Each byte is cast directly to a char. If no zero byte appears
        /// within `n` bytes, it throws.
        /// </summary>
        public string ReadStringAsciiZ(int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int x = 0; x < n; ++x)
            {
                int i = _stream.ReadByte();
                if (i == 0x0)
                {
                    return sb.ToString();
                }
                sb.Append((char)i);
            }
            throw new ApplicationException("Reader: string terminator not found.");
        }

        public string ReadStringAscii(int n)
        {
            byte[] buffer = _ReadToBuffer(n);
            return Encoding.ASCII.GetString(buffer, 0, n);
        }

        /// <summary>
        /// Reads one header at the current position, resolves its type from the descriptor table,
        /// checks its length against the bytes remaining, then reads or skips its content. On
        /// return the stream sits after this section, and after all of its children for a
        /// container.
        /// </summary>
        public Section ReadSection(ReadOptions options)
        {
            HeaderSection h = new HeaderSection();

            h.Position = Position;
            h.Name = ReadStringAscii(SECTION_NAME_LENGTH);
            h.Length = ReadInt32();

            // If the position didn't advance, the end of the stream has been reached
            if (h.Position == Position)
            {
                return null;
            }

            Descriptor descriptor = Descriptors.FirstOrDefault(d => d.Name == h.Name);
            if (descriptor == null)
            {
                throw new ApplicationException("Header type " + h.Name + " unknown");
            }

            h.Type = descriptor.Type;

            // For special-info headers the content size excludes the type nibble, and a closing
            // header (type 8) has none. For example, 0x48 gives 0 and 0x49 gives 0x40.
            int contentLength = h.Type != TypeSection.SPECIALINFO ? h.Length : (h.Length & TYPE_MASK) == TYPE_END ? 0 : h.Length & ~TYPE_MASK;
            // Rejects negative lengths and content that would run past the end of the stream.
            if (h.Length < 0 || contentLength > Length - Position)
            {
                throw new ApplicationException(string.Format("Invalid length {0} of section {1} at offset {2}", h.Length, h.Name, h.Position));
            }

            // The section keeps a reference back to this reader.
            Section s = new Section
            {
                Reader = this,
                Header = h,
            };
            ReadSectionContent(s, options);
            return s;
        }


        /// <summary>
        /// The stream is closed only when ownership was requested; otherwise it stays open for the
        /// caller.
        /// </summary>
        public void Dispose()
        {
            if ((_Options & Options.TAKE_STREAM_OWNERSHIP) != Options.NONE)
            {
                _stream.Dispose();
            }
        }


        /// <summary>
        /// Grows the shared buffer when needed and returns it. The buffer may be longer than `n`,
        /// so callers use only the first `n` bytes.
        /// </summary>
        private byte[] _ReadToBuffer(int n)
        {
            if (_Buffer.Length < n)
            {
                _Buffer = new byte[n];
            }
            _stream.Read(_Buffer, 0, n);
            return _Buffer;
        }

    }
}
