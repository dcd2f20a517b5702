using System;

namespace FenneMex.U
{
    /// <summary>
    /// Read-only view of Count Int16 values stored in a byte buffer from an offset, one every
    /// stride bytes; nothing is copied, so it shows what the buffer holds when read.
    /// </summary>
    public class ArrayOfInt16InBuffer
    {
        readonly byte[] _Buffer;
        readonly int _Offset;
        readonly int _Stride;
        public readonly int Count;

        public ArrayOfInt16InBuffer(byte[] buffer, int offset, int stride, int count)
        {
            _Buffer = buffer;
            _Offset = offset;
            _Stride = stride;
            Count = count;
        }

        public Int16 this[int index] => BitConverter.ToInt16(_Buffer, _Offset + index * _Stride);
    }
}
