namespace FenneMex.U
{
    /// <summary>
    /// The writing half of System.BitConverter: stores a value little-endian into a buffer at an
    /// offset, the byte order BitConverter reads back on the platforms this runs on.
    /// </summary>
    public static class BitConverterEx
    {
        public static void FromUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        public static void FromUInt32(byte[] buffer, int offset, uint value)
        {
            FromUInt16(buffer, offset, (ushort)value);
            FromUInt16(buffer, offset + 2, (ushort)(value >> 16));
        }

        public static void FromUInt64(byte[] buffer, int offset, ulong value)
        {
            FromUInt32(buffer, offset, (uint)value);
            FromUInt32(buffer, offset + 4, (uint)(value >> 32));
        }

        public static unsafe void FromFloat32(byte[] buffer, int offset, float value) => FromUInt32(buffer, offset, *(uint*)&value);

        public static unsafe void FromFloat64(byte[] buffer, int offset, double value) => FromUInt64(buffer, offset, *(ulong*)&value);
    }
}
