/*
 * Gives named, typed access to a 156-byte settings record body that lives inside a larger byte
 * array, without copying it. Each property reads or writes a fixed byte offset from _Offset, so
 * changes go straight into the shared array. Formatter writes all the fields and then recalculates
 * the record checksum, which any later write through this view would leave stale. FromRecordFrame
 * locates the body of an existing record.
 */
using System;
using FenneMex.U;

namespace FenneMex.S7K
{
    public class SonarSettings
    {
        /// <summary>
        /// The record type number that Formatter.AddSonarSettings writes into the record frame
        /// header.
        /// </summary>
        public const uint RECORD_TYPE = 7000;
        /// <summary>
        /// Body size in bytes. The last field, reserved2, occupies bytes 154 and 155, so the
        /// offsets below end exactly at SIZE.
        /// </summary>
        public const int SIZE = 156;

        /// <summary>
        /// The array is shared, not copied, so any other object holding it sees writes made here.
        /// </summary>
        internal byte[] _Buffer;
        internal int _Offset;
        /// <summary>
        /// offset must leave SIZE bytes in buffer. The constructor does not check this, so a read
        /// past the end throws from BitConverter.
        /// </summary>
        public SonarSettings(byte[] buffer, int offset)
        {
            _Buffer = buffer;
            _Offset = offset;
        }

        /// <summary>
        /// Reads use BitConverter and therefore the platform's byte order.
        /// </summary>
        public UInt64 sonar_serial_number { get { return BitConverter.ToUInt64(_Buffer, _Offset); } set { BitConverterEx.FromUInt64(_Buffer, _Offset, value); } }
        public UInt32 ping_number { get { return BitConverter.ToUInt32(_Buffer, _Offset + 8); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 8, value); } }
        public UInt16 multi_ping { get { return BitConverter.ToUInt16(_Buffer, _Offset + 12); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 12, value); } }
        /// <summary>
        /// The fields are packed without padding. After the 8-byte serial number, the 4-byte ping
        /// number and the 2-byte multi_ping, frequency starts at 14, so Single and UInt32 values
        /// sit at unaligned offsets.
        /// </summary>
        public Single frequency { get { return BitConverter.ToSingle(_Buffer, _Offset + 14); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 14, value); } }
        public Single sample_rate { get { return BitConverter.ToSingle(_Buffer, _Offset + 18); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 18, value); } }
        public Single receiver_bandwidth { get { return BitConverter.ToSingle(_Buffer, _Offset + 22); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 22, value); } }
        public Single pulse_width { get { return BitConverter.ToSingle(_Buffer, _Offset + 26); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 26, value); } }
        public UInt32 pulse_type { get { return BitConverter.ToUInt32(_Buffer, _Offset + 30); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 30, value); } }
        public UInt32 pulse_envelope { get { return BitConverter.ToUInt32(_Buffer, _Offset + 34); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 34, value); } }
        public Single pulse_envelope_par { get { return BitConverter.ToSingle(_Buffer, _Offset + 38); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 38, value); } }
        public UInt16 pulse_mode { get { return BitConverter.ToUInt16(_Buffer, _Offset + 42); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 42, value); } }
        public UInt16 reserved { get { return BitConverter.ToUInt16(_Buffer, _Offset + 44); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 44, value); } }
        public Single max_ping_rate { get { return BitConverter.ToSingle(_Buffer, _Offset + 46); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 46, value); } }
        /// <summary>
        /// Like pulse_width, this is stored as a Single. Formatter narrows its double argument, so
        /// precision beyond about seven significant digits is lost.
        /// </summary>
        public Single ping_period { get { return BitConverter.ToSingle(_Buffer, _Offset + 50); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 50, value); } }
        public Single range_selection { get { return BitConverter.ToSingle(_Buffer, _Offset + 54); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 54, value); } }
        public Single power_selection { get { return BitConverter.ToSingle(_Buffer, _Offset + 58); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 58, value); } }
        public Single gain_selection { get { return BitConverter.ToSingle(_Buffer, _Offset + 62); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 62, value); } }
        /// <summary>
        /// A 32-bit flag word written whole; Formatter sets a fixed combination rather than
        /// individual bits.
        /// </summary>
        public UInt32 control_flags { get { return BitConverter.ToUInt32(_Buffer, _Offset + 66); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 66, value); } }
        public UInt32 projector_magic_no { get { return BitConverter.ToUInt32(_Buffer, _Offset + 70); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 70, value); } }
        public Single steering_vertical { get { return BitConverter.ToSingle(_Buffer, _Offset + 74); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 74, value); } }
        public Single steering_horizontal { get { return BitConverter.ToSingle(_Buffer, _Offset + 78); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 78, value); } }
        /// <summary>
        /// The beamwidths hold radians; Formatter writes 10 degrees converted to about 0.1745.
        /// </summary>
        public Single beamwidth_vertical { get { return BitConverter.ToSingle(_Buffer, _Offset + 82); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 82, value); } }
        public Single beamwidth_horizontal { get { return BitConverter.ToSingle(_Buffer, _Offset + 86); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 86, value); } }
        public Single focal_point { get { return BitConverter.ToSingle(_Buffer, _Offset + 90); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 90, value); } }
        public UInt32 projector_weighting { get { return BitConverter.ToUInt32(_Buffer, _Offset + 94); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 94, value); } }
        public Single projector_weighting_par { get { return BitConverter.ToSingle(_Buffer, _Offset + 98); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 98, value); } }
        public UInt32 transmit_flags { get { return BitConverter.ToUInt32(_Buffer, _Offset + 102); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 102, value); } }
        public UInt32 hydrophone_magic_no { get { return BitConverter.ToUInt32(_Buffer, _Offset + 106); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 106, value); } }
        public UInt32 receive_weighting { get { return BitConverter.ToUInt32(_Buffer, _Offset + 110); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 110, value); } }
        public Single receive_weighting_par { get { return BitConverter.ToSingle(_Buffer, _Offset + 114); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 114, value); } }
        public UInt32 receive_flags { get { return BitConverter.ToUInt32(_Buffer, _Offset + 118); } set { BitConverterEx.FromUInt32(_Buffer, _Offset + 118, value); } }
        public Single receive_width { get { return BitConverter.ToSingle(_Buffer, _Offset + 122); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 122, value); } }
        public Single range_minimum { get { return BitConverter.ToSingle(_Buffer, _Offset + 126); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 126, value); } }
        public Single range_maximum { get { return BitConverter.ToSingle(_Buffer, _Offset + 130); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 130, value); } }
        public Single depth_minimum { get { return BitConverter.ToSingle(_Buffer, _Offset + 134); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 134, value); } }
        public Single depth_maximum { get { return BitConverter.ToSingle(_Buffer, _Offset + 138); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 138, value); } }
        public Single absorption { get { return BitConverter.ToSingle(_Buffer, _Offset + 142); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 142, value); } }
        public Single sound_velocity { get { return BitConverter.ToSingle(_Buffer, _Offset + 146); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 146, value); } }
        public Single spreading { get { return BitConverter.ToSingle(_Buffer, _Offset + 150); } set { BitConverterEx.FromFloat32(_Buffer, _Offset + 150, value); } }
        public UInt16 reserved2 { get { return BitConverter.ToUInt16(_Buffer, _Offset + 154); } set { BitConverterEx.FromUInt16(_Buffer, _Offset + 154, value); } }

        /// <summary>
        /// Expects the body to follow the record frame header directly, which is the layout
        /// Formatter.AddRecord creates. The result views rf's array, so writes change that record
        /// in place.
        /// </summary>
        public static SonarSettings FromRecordFrame(RecordFrame rf)
        {
            return new SonarSettings(rf._Buffer, rf._Offset + RecordFrame.SIZE);
        }
    }
}
