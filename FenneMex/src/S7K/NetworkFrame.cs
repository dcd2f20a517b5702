using System;
using FenneMex.U;

namespace FenneMex.S7K
{
    /// <summary>
    /// The 36-byte network frame header at the start of Buffer; the record frame follows at
    /// offset. Properties read and write the buffer in place, like the record views.
    /// </summary>
    public class NetworkFrame
    {
        /// <summary>
        /// The last field starts at 32 and is 4 bytes wide, giving 36.
        /// </summary>
        public const int SIZE = 36;

        public readonly byte[] Buffer;

        /// <summary>
        /// The buffer is kept, not copied, so setters change the caller's bytes.
        /// </summary>
        public NetworkFrame(byte[] buffer)
        {
            Buffer = buffer;
        }

        public UInt16 version { get { return BitConverter.ToUInt16(Buffer, 0); } set { BitConverterEx.FromUInt16(Buffer, 0, value); } }
        /// <summary>
        /// Where the record frame follows within Buffer.
        /// </summary>
        public UInt16 offset { get { return BitConverter.ToUInt16(Buffer, 2); } set { BitConverterEx.FromUInt16(Buffer, 2, value); } }
        public UInt32 total_packets { get { return BitConverter.ToUInt32(Buffer, 4); } set { BitConverterEx.FromUInt32(Buffer, 4, value); } }
        public UInt16 total_records { get { return BitConverter.ToUInt16(Buffer, 8); } set { BitConverterEx.FromUInt16(Buffer, 8, value); } }
        public UInt16 transmission_id { get { return BitConverter.ToUInt16(Buffer, 10); } set { BitConverterEx.FromUInt16(Buffer, 10, value); } }
        public UInt32 packet_size { get { return BitConverter.ToUInt32(Buffer, 12); } set { BitConverterEx.FromUInt32(Buffer, 12, value); } }
        public UInt32 total_size { get { return BitConverter.ToUInt32(Buffer, 16); } set { BitConverterEx.FromUInt32(Buffer, 16, value); } }
        public UInt32 sequence_number { get { return BitConverter.ToUInt32(Buffer, 20); } set { BitConverterEx.FromUInt32(Buffer, 20, value); } }
        public UInt32 destination_device_id { get { return BitConverter.ToUInt32(Buffer, 24); } set { BitConverterEx.FromUInt32(Buffer, 24, value); } }
        public UInt16 destination_system_enumerator { get { return BitConverter.ToUInt16(Buffer, 28); } set { BitConverterEx.FromUInt16(Buffer, 28, value); } }
        public UInt16 source_system_enumerator { get { return BitConverter.ToUInt16(Buffer, 30); } set { BitConverterEx.FromUInt16(Buffer, 30, value); } }
        public UInt32 source_device_id { get { return BitConverter.ToUInt32(Buffer, 32); } set { BitConverterEx.FromUInt32(Buffer, 32, value); } }
    }
}
