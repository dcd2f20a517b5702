/*
 * Exposes the fixed header of a raw detection record as properties over a buffer and offset
 * supplied by the caller. It also defines packed struct layouts for the per-detection entries.
 * Fields sit at unaligned offsets such as 0x0e and 0x17 because the layout has no padding, and
 * each property converts the bytes at its offset in the shared buffer. Unlike Position and
 * SideScanData, it is built through a public constructor rather than from a RecordFrame.
 */
using FenneMex.Internet;
using FenneMex.U;
using System;
using System.Runtime.InteropServices;

namespace FenneMex.S7K
{
    public class RawDetectionData
    {
        internal const Int32 SIZE = 99;
        internal readonly Byte[] _Buffer;
        internal readonly Int32 _Offset;
        public const UInt32 RECORD_TYPE = 0x1B73;
        /// <summary>
        /// Values for the detection_algorithm byte at offset 0x16.
        /// </summary>
        public const byte ALGORITHM_G1_Simple = 0x00;
        public const byte ALGORITHM_G1_BlendFilt = 0x01;
        public const byte ALGORITHM_G2 = 0x02;
        public const byte ALGORITHM_G3 = 0x03;
        public const byte ALGORITHM_IF1 = 0x04;

        /// <summary>
        /// Keeps a reference to the caller's buffer rather than copying it, and nothing here checks
        /// that offset leaves room for the fields read later.
        /// </summary>
        public RawDetectionData(Byte[] buffer, Int32 offset)
        {
            _Buffer = buffer;
            _Offset = offset;
        }

        public UInt64 sonar_serial_number
        {
            get { return BitConverter.ToUInt64(_Buffer, _Offset + 0x00); }
            set { BitConverterEx.FromUInt64(_Buffer, _Offset + 0x00, value); }
        }
        public UInt32 ping_number
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x08); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x08, value); }
        }
        public UInt16 multi_ping
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x0c); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x0c, value); }
        }
        /// <summary>
        /// N, the number of detections in the record
        /// </summary>
        public UInt32 number_detection_points
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x0e); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x0e, value); }
        }
        /// <summary>
        /// size of the data structure that follows beyond this datafield
        /// </summary>
        public UInt32 data_field_size
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x12); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x12, value); }
        }
        public byte detection_algorithm
        {
            get { return _Buffer[_Offset + 0x16]; }
            set { _Buffer[_Offset + 0x16] = value; }
        }
        /// <summary>
        /// Starts at 0x17, right after the one-byte detection_algorithm, so this field and the
        /// floats after it are not four-byte aligned.
        /// </summary>
        public UInt32 flags
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x17); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x17, value); }
        }
        public Single sampling_rate
        {
            get { return BitConverter.ToSingle(_Buffer, _Offset + 0x1b); }
            set { BitConverterEx.FromFloat32(_Buffer, _Offset + 0x1b, value); }
        }
        public Single tx_angle
        {
            get { return BitConverter.ToSingle(_Buffer, _Offset + 0x1f); }
            set { BitConverterEx.FromFloat32(_Buffer, _Offset + 0x1f, value); }
        }
        public Single applied_roll
        {
            get { return BitConverter.ToSingle(_Buffer, _Offset + 0x23); }
            set { BitConverterEx.FromFloat32(_Buffer, _Offset + 0x23, value); }
        }


        private void Print()
        {
        }

        /// <summary>
        /// Pack = 1 removes padding, so Marshal.SizeOf gives 2 + 6 × 4 = 26 bytes, one byte in the
        /// struct for each byte of an entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataV1
        {
            public UInt16 beam_descriptor;  // 00
            public Single detection_point;
            public Single rx_angle;
            public UInt32 flags;
            public UInt32 quality;
            public Single uncertainty;
            public Single signal_strength;
            internal static readonly Int32 SIZE = Marshal.SizeOf(typeof(DataV1));
        }

        /// <summary>
        /// Embeds a whole DataV1 first and appends two floats, so its size is 26 + 8 = 34 bytes;
        /// SIZE is a UInt32 here, unlike DataV1.SIZE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataV2
        {
            public DataV1 v1;
            public Single min_limit;
            public Single max_limit;
            internal static readonly UInt32 SIZE = (uint)Marshal.SizeOf(typeof(DataV2));
        }
    }
}
