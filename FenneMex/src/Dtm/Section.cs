/*
 * Holds one section of a DTM document as a tree. Containers carry only Children, while data
 * sections carry a payload list, a names list or an AreaInfo list. Int32s, Floats and Bytes load
 * lazily: when their field is null and a Reader is attached, the getter asks the Reader to fill
 * the section. A Section built by the Create methods sets no Reader, so it only returns what it
 * was given. ToTextWriter walks the tree recursively and prints each section according to its
 * header type, collapsing runs of repeated values and repeated byte rows. The Create methods
 * derive each header Length from the payload they wrap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenneMex.Dtm
{
    /// <summary>
    /// A Section entry read from a DTM1.0 or DTM2.0 (Fennemex .dtm) document.
    /// </summary>
    ///
    public class Section
    {
        /// <summary>
        /// When non-null, the payload getters use it to load content on first access; when null
        /// they just return the stored field.
        /// </summary>
        internal DtmReader Reader { get; set; }

        // A "Container Section" does not have own "Payload", only Children.
        internal bool IsLoaded { get; set; }


        // Header and Payloads are read lazily (not on the constructors).
        public HeaderSection Header { get; internal set; }

        // While only
        //  - Child Sections { LIST_SECTION_NAMES, SPECIAL_INFOS } Section Payloads types have non-trivial types
        //    represented by _SectionNames, _SpecialAreaInfos (resp.), and
        //  - not loaded data sections (IsLoaded == false)
        // all {_Int32s, _Floats, _Bytes} fields are null, while in any other situation
        // at most one of these fields is non-null.

        // The "Payload" proper of non-container Sections.
        public List<int> Int32s
        {
            // The Reader is asked only while _Int32s is null. Afterwards the field is returned as
            // it stands, which is whatever the Reader left in it.
            get { if (_Int32s == null && Reader != null) Reader.ReadSectionContent(this, DtmReader.ReadOptions.LAZY_RELOAD); return _Int32s; }
            // Internal sets bypass the Reader; setting null lets the next get trigger a reload.
            internal set { _Int32s = value; }
        }
        internal List<int> _Int32s;

        public List<double> Floats
        {
            // Same lazy pattern as Int32s; FLOAT32 and FLOAT64 sections both keep their values
            // here as doubles.
            get { if (_Floats == null && Reader != null) Reader.ReadSectionContent(this, DtmReader.ReadOptions.LAZY_RELOAD); return _Floats; }
            internal set { _Floats = value; }
        }
        internal List<double> _Floats;

        public byte[] Bytes
        {
            // Same lazy pattern as Int32s, for sections printed as a raw hex dump.
            get { if (_Bytes == null && Reader != null) Reader.ReadSectionContent(this, DtmReader.ReadOptions.LAZY_RELOAD); return _Bytes; }
            internal set { _Bytes = value; }
        }
        internal byte[] _Bytes;

        // Section Names in a LIST_SECTION_NAMES section.
        public List<string> SectionNames { get; internal set; }

        // Section AreaInfos in an SPECIAL_INFOS section, or null for the last SPECIAL_INFOS.
        public List<AreaInfo> SpecialInfos { get; internal set; }

        // The children sections of a container.
        public List<Section> Children { get; internal set; }

        // Recognizes the part of the document at which there are no more SPECIAL_INFOS to read.
        public bool IsLast
        {
            get
            {
                // Header must be set before this is read. The end marker is a SPECIALINFO section
                // whose list is null, as built by CreateAreaInfosLast.
                return Header.Type == TypeSection.SPECIALINFO && SpecialInfos == null;
            }
        }

        ////// TEXT PRESENTATION ////////////////////////////////////////

        private static List<string> Indents;

        /// <summary>
        /// Prints the Section (and its children, recursively) to a text stream.
        /// </summary>
        /// <param name="indent">The indent (0 for root Section, plus 1 in each level in depth).</param>
        /// <param name="tw"></param>
        public void ToTextWriter(int indent, TextWriter tw)
        {
            // One cached indent string per depth level.
            string tabs = GetIndent(indent);
            switch (Header.Type)
            {
                case TypeSection.CONTAINER:  // Container
                    // Prints the child count, then each child one level deeper.
                    tw.WriteLine($"{tabs}{Header.Name} of {this.Children.Count} sections");
                    foreach (Section child in Children)
                    {
                        child.ToTextWriter(indent + 1, tw);
                    }
                    break;

                case TypeSection.INT32:
                    // Reading Int32s here may trigger the lazy load. The scan stops at the first
                    // non-zero value; an empty list counts as all zero and prints a count of 0.
                    bool allZeros = true;
                    foreach (Int32 i in this.Int32s)
                    {
                        if (i != 0)
                        {
                            allZeros = false;
                            break;
                        }
                    }
                    if (allZeros)
                        tw.WriteLine($"{tabs}{Header.Name} [{Int32s.Count}] are all zero.");
                    else
                        ListToStream(tabs, Header.Name, Int32s, x => x.ToString(), tw);
                    break;

                case TypeSection.FLOAT32:
                    // IsAllNaN is also true for an empty list, so empty and all-NaN lists both
                    // print as empty.
                    if (IsAllNaN(Floats))
                        tw.WriteLine($"{tabs}{Header.Name} [{Floats.Count}] is empty.");
                    else
                        ListToStream(tabs, Header.Name, Floats, x => x.ToString("F4"), tw);
                    break;

                case TypeSection.FLOAT64:
                    // Same output as FLOAT32, because both widths share Floats and the F4 format.
                    if (IsAllNaN(Floats))
                        tw.WriteLine($"{tabs}{Header.Name} [{Floats.Count}] is empty.");
                    else
                        ListToStream(tabs, Header.Name, Floats, x => x.ToString("F4"), tw);
                    break;

                case TypeSection.BYTE:
                    BytesToStream(tabs, tw);
                    break;

                case TypeSection.SECTION_NAMES:
                    // All names go on a single line, each preceded by a space.
                    tw.Write(tabs + Header.Name + " names:");
                    foreach (string name in SectionNames)
                    {
                        tw.Write($" {name}");
                    }
                    tw.WriteLine();
                    break;

                case TypeSection.SPECIALINFO:
                    // The null list marks the last SPECIALINFO section.
                    if (SpecialInfos == null)
                    {
                        tw.WriteLine(tabs + Header.Name + ": LAST");
                        break;
                    }

                    tw.WriteLine($"{tabs}{Header.Name}: {SpecialInfos.Count}");
                    // Area is printed as the difference from the previous entry's Area, starting
                    // from 0, so Areas 4096 then 8192 print as a:4096 and a:4096. Invariant
                    // formatting keeps these doubles culture-independent, unlike the F4 lists,
                    // which use the current culture.
                    int last = 0;
                    for (int i = 0; i < SpecialInfos.Count; i++)
                    {
                        AreaInfo ai = SpecialInfos[i];
                        tw.WriteLine(FormattableString.Invariant($"{tabs}{i}: {{x:{ai.Xgrid} y:{ai.Ygrid} a:{ai.Area - last} u1:0x{ai.Unknown1:X} ts:0x{ai.TimestampUnix:X} u3:0x{ai.Unknown3:X} z-max:{ai.ZMax} z-min:{ai.ZMin}}}"));
                        last = ai.Area;
                    }
                    break;
            }
        }

        public Section ChildByName(string name)
        {
            // LINQ First throws InvalidOperationException when no child has that name.
            return Children.First(ch => ch.Header.Name == name);
        }

        /// <summary>
        /// Returns true for an empty list, since no element disproves it.
        /// </summary>
        internal static bool IsAllNaN(List<double> v)
        {
            foreach (double d in v)
            {
                if (!double.IsNaN(d))
                    return false;
            }
            return true;
        }

        private string GetIndent(int i)
        {
            // Indents is static and shared by all Sections. It grows on demand by two spaces per
            // level, so GetIndent(3) adds entries until index 3 holds six spaces.
            if (Indents == null) { Indents = new List<string>(); Indents.Add(""); }
            while (i >= Indents.Count) { Indents.Add(Indents.Last() + "  "); }
            return Indents[i];
        }

        private static void ListToStream<T>(string tabs, string name, List<T> elements, Func<T, string> toString, TextWriter tw)
             where T : IEquatable<T>, new()
        {
            tw.WriteLine($"{tabs}{name} [{elements.Count}]");
            // prev starts as the default T, but the i == 0 test forces the first element to print
            // regardless.
            T prev = new T();
            bool star = false;
            for (int i = 0; i < elements.Count; i++)
            {
                T v = elements[i];
                // A value prints whenever it differs from the last printed one, and each following
                // run of equal values becomes a single ': *' line. For 5, 5, 5, 7 the output is
                // 0000: 5, then : *, then 0003: 7. double.Equals treats NaN as equal to NaN, so
                // NaN runs also collapse.
                if (!v.Equals(prev) || i == 0)
                {
                    tw.WriteLine($"{tabs}{i:0000}: {toString(v)}");
                    prev = v;
                    star = false;
                }
                else if (!star)
                {
                    star = true;
                    tw.WriteLine($"{tabs}: *");
                }
            }
        }

        /// <summary>
        /// Hex dump with default tabs.
        /// </summary>
        /// <param name="tabs"></param>
        /// <param name="tw"></param>
        private void BytesToStream(string tabs, TextWriter tw)
        {
            // The length from the header is printed first; the actual payload size follows on the
            // next line and can differ.
            tw.WriteLine($"{tabs}{Header.Name} [{Header.Length}]");

            if (Bytes == null)
            {
                tw.WriteLine(tabs + "Payload: null.");
                return;
            }

            tw.WriteLine($"{tabs}Payload: {Bytes.Length} bytes.");

            // Payloads of up to 32 bytes are dumped in full, with no row collapsing.
            if (Bytes.Length <= 32)
            {
                Section.HexDump(tabs, Bytes, 0, Bytes.Length, tw);
            }
            else
            {
                // prev holds the last printed row, zero-padded past the payload end. Each later
                // row is compared with the last row actually shown, not with its neighbour.
                byte[] prev = new byte[BYTES_PER_ROW];
                HexDumpRow(tabs, Bytes, 0, prev, tw);
                // The row count comes from Header.Length rounded up to whole rows, not from
                // Bytes.Length: a length of 100 gives 13 rows.
                int byteRows = (Header.Length + BYTES_PER_ROW - 1) / BYTES_PER_ROW;
                bool star = false;
                for (int row = 1; row < byteRows; row++)
                {
                    int rowOffset = row * BYTES_PER_ROW;
                    bool equals = true;
                    for (int i = 0; i < BYTES_PER_ROW; i++)
                    {
                        int j = rowOffset + i;
                        // Positions past the payload compare as 0, matching the padding HexDumpRow
                        // writes into prev.
                        int b = j >= this.Bytes.Length ? 0 : this.Bytes[j];
                        if (b != prev[i])
                        {
                            equals = false;
                            break;
                        }
                    }
                    if (!equals)
                    {
                        HexDumpRow(tabs, Bytes, rowOffset, prev, tw);
                        star = false;
                    }
                    else if (!star)
                    {

                        // Only the first of several identical rows in a row prints a star.
                        tw.WriteLine(tabs + "*");
                        star = true;
                    }
                }
            }
        }

        internal const int NAME_LENGTH = 4;
        private const int BYTES_PER_ROW = 8;

        internal static void HexDumpRow(string tabs, byte[] payload, int offset, byte[] copy, TextWriter tw)
        {
            // Prints one row, then copies it into copy with zeros past the payload end, so
            // BytesToStream can compare the next row against it.
            HexDump(tabs, payload, offset, BYTES_PER_ROW, tw);
            for (int i = 0; i < BYTES_PER_ROW; i++)
            {
                int j = offset + i;
                copy[i] = j < payload.Length ? payload[j] : (byte)0;
            }
        }

        private static string StringOfInt32(byte[] payload, int offset)
        {
            // Gives an 8-digit int read at offset, or ENDOFSPC when fewer than 4 bytes remain;
            // BitConverter reads in the machine's byte order.
            return (offset + 4 <= payload.Length) ? BitConverter.ToInt32(payload, offset).ToString("00000000") : "ENDOFSPC";
        }

        private static string StringOfFloat(byte[] payload, int offset)
        {
            // Same as StringOfInt32 but reads a 4-byte float shown with four decimals.
            return (offset + 4 <= payload.Length) ? BitConverter.ToSingle(payload, offset).ToString("F4") : "ENDOFSPC";
        }

        private static string StringOfDouble(byte[] payload, int offset)
        {
            // Needs 8 bytes from offset; otherwise it shows ENDOFSPC.
            return (offset + 8 <= payload.Length) ? BitConverter.ToDouble(payload, offset).ToString("F4") : "ENDOFSPC";
        }

        /// <summary>
        /// Prints bytes as blocks of 8 bytes per line in both hex and a very narrow ASCII strip.
        /// </summary>
        /// <param name="payload">The bytes to print.</param>
        /// <param name="tw">The text stream to print the data.</param>
        /// <param name="n">The number of bytes to print (<= bytes.Length), for debugging purposes.</param>
        internal static void HexDump(string tabs, byte[] payload, int offset, int n, TextWriter tw)
        {
            StringBuilder hexa = new StringBuilder();
            StringBuilder ascii = new StringBuilder();
            // Rows cover n rounded up to whole rows of 8, so n = 20 gives 3 rows. Positions past
            // the payload end show as __ with a blank ASCII column.
            int rows = (n + BYTES_PER_ROW - 1) / BYTES_PER_ROW;
            for (int row = 0; row < rows; row++)
            {
                hexa.Clear();
                ascii.Clear();
                hexa.Append(tabs);
                int rowOffset = offset + row * BYTES_PER_ROW;
                // The printed offset is absolute within the payload, in at least four hex digits.
                hexa.Append($"{rowOffset:X04}: ");
                for (int i = 0; i < BYTES_PER_ROW; i++)
                {
                    var j = rowOffset + i;
                    if (j >= payload.Length)
                    {
                        hexa.Append("__ ");
                        ascii.Append(" ");
                        continue;
                    }
                    byte b = payload[j];
                    hexa.Append($"{b:X02} ");
                    // Bytes below 32 or from 128 up print as a dot.
                    ascii.Append(b < 32 || b >= 128 ? '.' : (char)b);
                }
                tw.Write(hexa.ToString());
                tw.Write(ascii.ToString());
                // Each row also shows its bytes read as two ints, two floats and one double, all
                // starting at the row start; near the end these become ENDOFSPC.
                tw.Write(" " + StringOfInt32(payload, rowOffset) + " " + StringOfInt32(payload, rowOffset + 4));
                tw.Write(" " + StringOfFloat(payload, rowOffset) + " " + StringOfFloat(payload, rowOffset + 4));
                tw.Write(" " + StringOfDouble(payload, rowOffset));
                tw.WriteLine();
            }
        }

        // Creators

        internal static Section CreateContainer(string name, List<Section> children)
        {
            // The length sums each child's header size plus its length, so two children of lengths
            // 8 and 12 give 2 * HeaderSection.SIZE + 20.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.CONTAINER,
                    Name = name,
                    Length = children.Sum(x => HeaderSection.SIZE + x.Header.Length),
                },
                Children = children
            };
        }
        internal static Section CreateFloats64(string name, List<double> values)
        {
            // Counts 8 bytes per value; the Floats setter stores the list directly without
            // involving a Reader.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.FLOAT64,
                    Name = name,
                    Length = 8 * values.Count,
                },
                Floats = values
            };
        }
        internal static Section CreateIntegers32(string name, List<int> values)
        {
            // Counts 4 bytes per value.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.INT32,
                    Name = name,
                    Length = 4 * values.Count,
                },
                Int32s = values
            };
        }
        internal static Section CreateSectionNames(string name, List<string> values)
        {
            // Each name counts as NAME_LENGTH (4) bytes.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.SECTION_NAMES,
                    Name = name,
                    Length = values.Count * NAME_LENGTH,
                },
                SectionNames = values
            };
        }
        internal static Section CreateAreaInfos(string name, List<AreaInfo> areaInfos)
        {
            // Length is 32 bytes per AreaInfo plus 9, so three entries give 105.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.SPECIALINFO,
                    Name = name,
                    Length = AreaInfo.SIZE * areaInfos.Count + 9
                },
                SpecialInfos = areaInfos
            };
        }
        internal static Section CreateAreaInfosLast(string name, int previousSectionLength)
        {
            // The null SpecialInfos is what IsLast tests; Length is the given previous section
            // length minus one.
            return new Section
            {
                Header = new HeaderSection
                {
                    Type = TypeSection.SPECIALINFO,
                    Name = name,
                    Length = previousSectionLength - 1
                },
                SpecialInfos = null
            };
        }
    }
}
