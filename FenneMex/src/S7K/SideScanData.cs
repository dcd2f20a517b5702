/*
 * Views a side-scan record body inside a shared buffer, with header fields as properties and the
 * port and starboard sample blocks as two arrays over the same bytes. The 64-byte header is
 * followed by the port samples and then the starboard samples. The starboard start is placed after
 * samples_per_side two-byte port entries. FromRecordFrame places the view just after the frame
 * header, so the record body is not copied.
 */
using FenneMex.U;
using System;

namespace FenneMex.S7K
{
    public class SideScanData
    {
        internal const Int32 SIZE = 64;
        internal readonly Byte[] _Buffer;
        internal readonly Int32 _Offset;
        public const UInt32 RECORD_TYPE = 0x1B5F;

        public readonly ArrayOfInt16InBuffer PortSamples;
        public readonly ArrayOfInt16InBuffer StarboardSamples;

        public SideScanData(Byte[] buffer, Int32 offset)
        {
            _Buffer = buffer;
            _Offset = offset;
            // The sample arrays are sized from samples_per_side as it reads at this moment;
            // changing that property later does not resize or move them.
            PortSamples = new ArrayOfInt16InBuffer(buffer, offset + SIZE, 2, (int)samples_per_side);
            // Example: with samples_per_side 1000, port samples start at offset + 64 and starboard
            // samples at offset + 64 + 2000, because the starboard start counts two bytes per port
            // sample.
            StarboardSamples = new ArrayOfInt16InBuffer(buffer, offset + SIZE + 2 * (int)samples_per_side, 2, (int)samples_per_side);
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
        /// meters across the track, positive is starboard
        /// </summary>
        public Single beam_position
        {
            get { return BitConverter.ToSingle(_Buffer, _Offset + 0x0e); }
            set { BitConverterEx.FromFloat32(_Buffer, _Offset + 0x0e, value); }
        }
        public UInt32 control_flags
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x12); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x12, value); }
        }
        public UInt32 samples_per_side
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x16); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x16, value); }
        }
        /// <summary>
        /// Fields jump from 0x1e to 0x3a; no property here exposes the bytes in between.
        /// </summary>
        public UInt32 nadir_depth
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x1a); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x1a, value); }
        }
        public UInt16 beams_per_side
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x3a); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x3a, value); }
        }
        public UInt16 current_beam_number
        {
            get { return BitConverter.ToUInt16(_Buffer, _Offset + 0x3c); }
            set { BitConverterEx.FromUInt16(_Buffer, _Offset + 0x3c, value); }
        }
        public byte bytes_per_sample
        {
            get { return _Buffer[_Offset + 0x3e]; }
            set { _Buffer[_Offset + 0x3e] = value; }
        }
        public byte data_types
        {
            get { return _Buffer[_Offset + 0x3f]; }
            set { _Buffer[_Offset + 0x3f] = value; }
        }

        public static SideScanData FromRecordFrame(RecordFrame rf)
        {
            return new SideScanData(rf._Buffer, rf._Offset + RecordFrame.SIZE);
        }
    }
}
