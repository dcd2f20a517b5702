/*
 * Reads, edits, checksums and writes the 64-byte frame that wraps each record in a byte stream.
 * FromStream lazily splits a stream into frames, each in its own buffer at offset 0. It first
 * reads a 12-byte prefix to learn the frame's total size. The properties then read or write header
 * fields in that buffer, and record views such as Position and SideScanData are placed just after
 * the header over the same array. After fields are edited, RecalculateChecksum has to run before
 * WriteTo, which emits exactly size bytes.
 */
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenneMex.S7K
{
    public class RecordFrame
    {
        /// <summary>
        /// Header length in bytes; the properties cover offsets 0x00 through 0x3f, and record
        /// bodies start at this offset.
        /// </summary>
        public const int SIZE = 64;

        // Public because it might be accessed by the underlying parent in order to do recursive stuff.
        public readonly byte[] _Buffer;
        public readonly int _Offset;

        public RecordFrame(Byte[] buffer, Int32 offset)
        {
            _Buffer = buffer;
            _Offset = offset;
        }

        public UInt16 version
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset, value); }
        }
        public UInt16 offset
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 2); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 2, value); }
        }
        public UInt32 sync_pattern
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 4); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 4, value); }
        }
        /// <summary>
        /// Total frame length in bytes, including the header and the four-byte checksum slot at the
        /// end; FromStream, RecalculateChecksum and WriteTo all depend on it.
        /// </summary>
        public UInt32 size
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 8); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 8, value); }
        }
        public UInt32 offset_optional
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x0C); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x0C, value); }
        }
        public UInt32 identifier_optional
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x10); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x10, value); }
        }
        /// <summary>
        /// Unlike the other properties, this one converts through SonarTime, reading from and
        /// writing to the bytes starting at 0x14.
        /// </summary>
        public SonarTime time_stamp
        {
            get { return SonarTime.CopyFrom(_Buffer, _Offset + 0x14); }
            set { value.CopyTo(_Buffer, _Offset + 0x14); }
        }
        public UInt16 records_version
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x1e); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x1e, value); }
        }
        public UInt32 record_type
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x20); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x20, value); }
        }
        public UInt32 device_identifier
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x24); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x24, value); }
        }
        public UInt16 reserved2
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x28); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x28, value); }
        }
        public UInt16 system_enumerator
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x2a); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x2a, value); }
        }
        public UInt32 reserved_2
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x2c); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x2c, value); }
        }
        public UInt16 flags
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x30); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x30, value); }
        }
        public UInt16 reserved3
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x32); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x32, value); }
        }
        public UInt32 reserved4
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x34); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x34, value); }
        }
        public UInt32 total_records
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x38); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x38, value); }
        }
        public UInt32 fragment_number
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x3c); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x3c, value); }
        }

        /// <summary>
        /// Sets bit 0 of flags first, so the flag change is itself covered by the sum. It then adds
        /// every byte from the frame start up to four bytes before its end and writes the 32-bit
        /// total into those last four bytes. Example: with size 100 at offset 0, bytes 0 to 95 are
        /// summed and the result fills bytes 96 to 99. A sum past UInt32.MaxValue wraps in the
        /// default unchecked context.
        /// </summary>
        public void RecalculateChecksum()
        {
            UInt32 checksum = 0;
            int end = (int)(_Offset + size - 4);
            flags |= 0x01;
            for (int i = _Offset; i < end; i++)
            {
                checksum += _Buffer[i];
            }
            BitConverterEx.FromUInt32(_Buffer, end, checksum);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Returns false only when the
        /// stream ends before any byte arrives, so a clean end between records stops iteration,
        /// while an end partway through throws.
        /// </summary>
        private static bool ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int totalrecvd = 0, recvd;
            while (totalrecvd < count)
            {
                if ((recvd = stream.Read(buffer, offset + totalrecvd, count - totalrecvd)) <= 0)
                {
                    if (totalrecvd > 0)
                    {
                        throw new ApplicationException("Unexpected end of input stream");
                    }
                    return false;
                }
                totalrecvd += recvd;
            }
            return true;
        }

        /// <summary>
        /// As an iterator, this reads nothing until enumeration starts, and the exceptions below
        /// surface from MoveNext. Every frame gets a fresh buffer, so frames yielded earlier keep
        /// their contents.
        /// </summary>
        public static IEnumerable<RecordFrame> FromStream(Stream stream)
        {
            byte[] buf_header = new byte[12];

            while (ReadFully(stream, buf_header, 0, buf_header.Length))
            {
                // Determine the size of the record
                UInt32 size = BitConverter.ToUInt32(buf_header, 8);

                // The record has to hold at least the frame header and fit in a single buffer
                if (size < SIZE || size > int.MaxValue)
                {
                    throw new ApplicationException("Invalid record size");
                }
                // On seekable streams, a declared size larger than the remaining bytes is rejected
                // before any allocation. Example: size 1000 read at position 12 of a 500-byte
                // stream needs 988 more bytes but only 488 remain, so this throws.
                if (stream.CanSeek && size - buf_header.Length > stream.Length - stream.Position)
                {
                    throw new ApplicationException("Unexpected end of input stream");
                }

                // Read bytes according to the size
                byte[] buffer = new byte[size];
                // The 12 prefix bytes already consumed are copied in so the buffer holds the
                // complete frame from offset 0.
                System.Array.Copy(buf_header, buffer, buf_header.Length);
                if (!ReadFully(stream, buffer, buf_header.Length, (int)size - buf_header.Length))
                {
                    throw new ApplicationException("Unexpected end of input stream");
                }
                var record = new RecordFrame(buffer, 0);

                yield return record;
            }
        }

        public void WriteTo(Stream stream)
        {
            stream.Write(_Buffer, _Offset, (int)size);
        }
    }
}
