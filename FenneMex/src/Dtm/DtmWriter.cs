/*
 * Writes sections back to a stream in the header-plus-content layout that `DtmReader` parses. Each
 * section gets a four-byte zero-padded name and a 32-bit length, then content taken from whichever
 * data list is non-null: children (written recursively), ints, floats, raw bytes, section names or
 * special-info records. Special-info sections get their length recomputed with a type code in the
 * low four bits and are followed by a closing header. `Dispose` cuts the stream at the current
 * position and closes it, so the writer owns the stream it was given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace FenneMex.Dtm
{
    class DtmWriter : IDisposable
    {
        private readonly Stream _stream;
        /// <summary>
        /// Scratch buffer reused by every write and grown by `_GetBuffer` when a longer string
        /// needs it.
        /// </summary>
        private byte[] _Buffer = new byte[32];

        public DtmWriter(Stream stream)
        {
            _stream = stream;
        }
        /// <summary>
        /// Writes the characters followed by a zero byte, the form `ReadStringAsciiZ` expects.
        /// </summary>
        public void WriteAsciiZ(string s)
        {
            byte[] buffer = _GetBuffer(s.Length + 1);
            Encoding.ASCII.GetBytes(s, 0, s.Length, buffer, 0);
            buffer[s.Length] = 0;
            _stream.Write(buffer, 0, s.Length + 1);
        }

        /// <summary>
        /// Always writes exactly `n` bytes: longer strings are cut and shorter ones are
        /// zero-padded. For example, "ab" with n=4 writes 'a', 'b', 0, 0.
        /// </summary>
        public void WriteAscii(string s, int n)
        {
            byte[] buffer = _GetBuffer(Math.Max(s.Length, n));
            Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, n), buffer, 0);

            for (int i = s.Length; i < n; i++)
                buffer[i] = 0;
            _stream.Write(buffer, 0, n);
        }

        /// <summary>
        /// Bytes are written lowest first regardless of platform, so 0x01020304 goes out as 04 03
        /// 02 01.
        /// </summary>
        public void WriteUInt32(UInt32 x)
        {
            byte[] buffer = _GetBuffer(4);
            buffer[0] = (byte)(x);
            buffer[1] = (byte)(x >> (8 * 1));
            buffer[2] = (byte)(x >> (8 * 2));
            buffer[3] = (byte)(x >> (8 * 3));
            _stream.Write(buffer, 0, 4);
        }

        public void WriteInt32(int x)
        {
            byte[] buffer = _GetBuffer(4);
            buffer[0] = (byte)(x);
            buffer[1] = (byte)(x >> (8 * 1));
            buffer[2] = (byte)(x >> (8 * 2));
            buffer[3] = (byte)(x >> (8 * 3));
            _stream.Write(buffer, 0, 4);
        }

        public void WriteInt32(IEnumerable<int> v)
        {
            byte[] buffer = _GetBuffer(4);
            foreach (int x in v)
            {
                buffer[0] = (byte)(x);
                buffer[1] = (byte)(x >> (8 * 1));
                buffer[2] = (byte)(x >> (8 * 2));
                buffer[3] = (byte)(x >> (8 * 3));
                _stream.Write(buffer, 0, 4);
            }
        }

        /// <summary>
        /// The value is narrowed to float, and its four bytes are copied in the machine's memory
        /// order.
        /// </summary>
        public unsafe void WriteFloat32(double d)
        {
            byte[] buffer = _GetBuffer(4);
            float x = (float)d;
            byte* ptr = (byte*)&x;
            for (int i = 0; i < 4; i++) buffer[i] = ptr[i];
            _stream.Write(buffer, 0, 4);
        }

        public unsafe void WriteFloat32(IEnumerable<double> v)
        {
            byte[] buffer = _GetBuffer(4);
            foreach (double d in v)
            {
                float x = (float)d;
                byte* ptr = (byte*)&x;
                for (int i = 0; i < 4; i++) buffer[i] = ptr[i];
                _stream.Write(buffer, 0, 4);
            }
        }

        public unsafe void WriteFloat64(IEnumerable<double> v)
        {
            byte[] buffer = _GetBuffer(8);
            foreach (double d in v)
            {
                double x = d;
                byte* ptr = (byte*)&x;
                for (int i = 0; i < 8; i++) buffer[i] = ptr[i];
                _stream.Write(buffer, 0, 8);
            }
        }

        /// <summary>
        /// Only the first non-null list is written, checked in the order children, ints, floats,
        /// bytes, names, special infos. The header length is written as stored, except for
        /// special-info sections, where it is recomputed first.
        /// </summary>
        public void WriteSection(Section s)
        {
            if (s.Header.Name == Document.SECTIONNAME_SPECIALINFO) // Special section requires the count of stored items
            {
                // A special-info section with no records is dropped entirely, header included.
                if (s.SpecialInfos == null)
                    return;
                // The added 9 is `TYPE_DATA` in the low four bits, which the reader masks off to
                // recover the content size. For example, 64 bytes of records give 73 (0x49), which
                // the reader splits into type 9 and size 64.
                s.Header.Length = s.SpecialInfos.Count * AreaInfo.SIZE + 8 + 1;
            }

            WriteAscii(s.Header.Name, Section.NAME_LENGTH);
            WriteInt32(s.Header.Length);

            if (s.Children != null)
            {
                foreach (Section c in s.Children)
                {
                    WriteSection(c);
                }
                return;
            }

            if (s.Int32s != null)
            {
                WriteInt32(s.Int32s);
                return;
            }

            if (s.Floats != null)
            {
                // The header type decides the width: FLOAT32 narrows each value to 4 bytes,
                // FLOAT64 keeps 8. Any other type with a float list throws.
                switch (s.Header.Type)
                {
                    case TypeSection.FLOAT32:
                        WriteFloat32(s.Floats);
                        return;
                    case TypeSection.FLOAT64:
                        WriteFloat64(s.Floats);
                        return;
                }
                throw new ApplicationException(
                    string.Format("Invalid type: {0}", s.Header.Type));
            }

            if (s.Bytes != null)
            {
                _stream.Write(s.Bytes, 0, s.Bytes.Length);
                return;
            }

            if (s.SectionNames != null)
            {
                foreach (string n in s.SectionNames)
                {
                    WriteAscii(n, Section.NAME_LENGTH);
                }
                return;
            }

            if (s.SpecialInfos != null)
            {
                foreach (var info in s.SpecialInfos)
                {
                    WriteInt32(info.Ygrid);
                    WriteInt32(info.Xgrid);
                    WriteInt32(info.Area);
                    WriteInt32(info.Unknown1);
                    WriteUInt32(info.TimestampUnix);
                    WriteInt32(info.Unknown3);
                    WriteFloat32(info.ZMin);
                    WriteFloat32(info.ZMax);
                }
                // The closing header repeats the name with the length reduced by one. This turns
                // the low nibble from 9 into 8 (`TYPE_END`), for example 0x49 into 0x48, so the
                // reader treats it as a separate section with no content.
                WriteAscii(s.Header.Name, Section.NAME_LENGTH);
                WriteInt32(s.Header.Length - 1);
                return;
            }
        }

        public void Dispose()
        {
            // Truncating at the current position removes leftover bytes when a shorter file is
            // written over a longer one.
            _stream.SetLength(_stream.Position);
            _stream.Dispose();
        }
        private byte[] _GetBuffer(int n)
        {
            if (_Buffer.Length < n)
            {
                _Buffer = new byte[n];
            }
            return _Buffer;
        }
    }
}
