/*
 * Gives typed access to a fixed-layout position record that sits inside a shared byte array,
 * without copying it. Getters read the bytes at a fixed distance from _Offset through
 * BitConverter, which uses machine byte order. Setters pass the same buffer and position to
 * BitConverterEx helpers. FromRecordFrame places the view directly after a RecordFrame's 64-byte
 * header, so the frame and the position use one array.
 */
using FenneMex.Internet;
using FenneMex.U;
using System;

namespace FenneMex.S7K
{
    public class Position
    {
        internal const Int32 SIZE = 64;
        internal readonly Byte[] _Buffer;
        internal readonly Int32 _Offset;
        /// <summary>
        /// Constant to compare with RecordFrame.record_type; FromRecordFrame does not check it, so
        /// callers must.
        /// </summary>
        public const UInt32 RECORD_TYPE = 0x3eb;

        internal Position(Byte[] buffer, Int32 offset)
        {
            _Buffer = buffer;
            _Offset = offset;
        }

        public UInt32 datum
        {
            get { return BitConverter.ToUInt32(_Buffer, _Offset + 0x00); }
            set { BitConverterEx.FromUInt32(_Buffer, _Offset + 0x00, value); }
        }
        public Single latency
        {
            get { return BitConverter.ToSingle(_Buffer, _Offset + 0x04); }
            set { BitConverterEx.FromFloat32(_Buffer, _Offset + 0x04, value); }
        }
        public Double latitude_or_northing
        {
            get { return BitConverter.ToDouble(_Buffer, _Offset + 0x08); }
            set { BitConverterEx.FromFloat64(_Buffer, _Offset + 0x08, value); }
        }
        public Double longitude_or_easting
        {
            get { return BitConverter.ToDouble(_Buffer, _Offset + 0x10); }
            set { BitConverterEx.FromFloat64(_Buffer, _Offset + 0x10, value); }
        }
        public Double height
        {
            get { return BitConverter.ToDouble(_Buffer, _Offset + 0x18); }
            set { BitConverterEx.FromFloat64(_Buffer, _Offset + 0x18, value); }
        }
        /// <summary>
        /// The single-byte fields from 0x20 to 0x24 are read and written directly in the buffer,
        /// with no conversion.
        /// </summary>
        public byte position_type
        {
            get { return _Buffer[_Offset + 0x20]; }
            set { _Buffer[_Offset + 0x20] = value; }
        }
        public byte utm_zone
        {
            get { return _Buffer[_Offset + 0x21]; }
            set { _Buffer[_Offset + 0x21] = value; }
        }
        public byte quality_flag
        {
            get { return _Buffer[_Offset + 0x22]; }
            set { _Buffer[_Offset + 0x22] = value; }
        }
        public byte positioning_method
        {
            get { return _Buffer[_Offset + 0x23]; }
            set { _Buffer[_Offset + 0x23] = value; }
        }
        public byte number_satellites
        {
            get { return _Buffer[_Offset + 0x24]; }
            set { _Buffer[_Offset + 0x24] = value; }
        }

        /// <summary>
        /// Example: a frame at buffer offset 0 yields a Position at offset 64, so
        /// latitude_or_northing is read from buffer bytes 72 to 79.
        /// </summary>
        public static Position FromRecordFrame(RecordFrame rf)
        {
            return new Position(rf._Buffer, rf._Offset + RecordFrame.SIZE);
        }
    }
}
