/*
 * Reads and writes the header of an S7K record 7008 in place inside a caller's byte buffer. Each
 * property converts its own fixed offset from _Offset, so a setter changes the caller's array
 * directly. The nested struct lays out the 10-byte per-beam descriptors that follow the header.
 */
using System;
using System.Runtime.InteropServices;
using FenneMex.U;

namespace FenneMex.S7K
{
    /// <summary>
    /// Record 7008 body: this header, then number_elements descriptors, then each beam's samples.
    /// </summary>
    public class GenericWaterColumnData
    {
        public const UInt32 RECORD_TYPE = 7008;
        /// <summary>
        /// The sum of the field sizes below: 8+4+2+2+2+4+1+1+2+4 = 30.
        /// </summary>
        public const int HEADER_SIZE = 30;
        /// <summary>
        /// The buffer is held by reference, not copied; the caller must supply at least HEADER_SIZE
        /// bytes from _Offset.
        /// </summary>
        internal readonly Byte[] _Buffer;
        internal readonly Int32 _Offset;

        public GenericWaterColumnData(Byte[] buffer, Int32 offset)
        {
            _Buffer = buffer;
            _Offset = offset;
        }

        /// <summary>
        /// BitConverter reads in the machine's byte order.
        /// </summary>
        public UInt64 sonar_serial_number { get { return BitConverter.ToUInt64(_Buffer, _Offset); } set { BitConverterEx.FromUInt64(_Buffer, _Offset, value); } }
        public UInt32 ping_number { get { return BitConverter.ToUInt32(_Buffer, _Offset + 8); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 8, value); } }
        public UInt16 multi_ping { get { return BitConverter.ToUInt16(_Buffer, _Offset + 12); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 12, value); } }
        public UInt16 number_elements { get { return BitConverter.ToUInt16(_Buffer, _Offset + 14); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 14, value); } }
        public UInt16 reserved { get { return BitConverter.ToUInt16(_Buffer, _Offset + 16); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 16, value); } }
        public UInt32 number_samples { get { return BitConverter.ToUInt32(_Buffer, _Offset + 18); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 18, value); } }
        public byte record_subset_flag { get { return _Buffer[_Offset + 22]; } set { _Buffer[_Offset + 22] = value; } }
        public byte row_column_flag { get { return _Buffer[_Offset + 23]; } set { _Buffer[_Offset + 23] = value; } }
        public UInt16 reserved2 { get { return BitConverter.ToUInt16(_Buffer, _Offset + 24); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 24, value); } }
        public UInt32 data_sample_types { get { return BitConverter.ToUInt32(_Buffer, _Offset + 26); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 26, value); } }

        /// <summary>
        /// Pack = 1 removes padding so the fields lie back to back: 2 + 4 + 4 = 10 bytes, matching
        /// SIZE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Descriptor
        {
            public UInt16 beam_or_element_number;
            public UInt32 first_sample_number;
            public UInt32 last_sample_number;
            public const int SIZE = 10;
        }
    }
}
