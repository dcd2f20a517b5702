/*
 * Wraps a stream so that callers address values by absolute offset. Every read and write first
 * sets Position to that offset, then moves the bytes through one shared scratch buffer and
 * reinterprets them as the unmanaged type, either with a pointer cast or with Marshal.Copy. With
 * EMULATE_POSITION, the position is counted in _Position and a forward seek reads and drops bytes,
 * so offsets must be asked for in increasing order. The length can be fixed by the constructor
 * instead of coming from the stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FenneMex.DtmEx
{
    /// <summary>
    /// Reads and writes unmanaged values at absolute offsets of a stream, in the machine's byte
    /// order (little-endian).
    /// </summary>
    public class TypedStream : IDisposable
    {
        [Flags]
        public enum Mode
        {
            NONE = 0,
            /// <summary>The stream is not disposed with this object.</summary>
            LEAVE_OPEN = 0x01,
            /// <summary>The stream cannot seek (a zip entry): the position is counted here and
            /// only forward moves are possible, by skipping bytes.</summary>
            EMULATE_POSITION = 0x02,
        }

        private readonly Stream _Stream;
        private readonly Mode _Mode;
        private readonly long _Length;
        private long _Position;
        /// <summary>
        /// Every call on this instance shares this buffer, which grows to fit the largest single
        /// transfer, so calls must not overlap.
        /// </summary>
        private byte[] _Buffer = new byte[64];

        public string Name { get; }

        /// <summary>
        /// A negative length means the stream's own length.
        /// </summary>
        public TypedStream(Stream stream, string name, Mode mode, long length)
        {
            _Stream = stream;
            Name = name;
            _Mode = mode;
            _Length = length;
        }

        private bool IsEmulated => (_Mode & Mode.EMULATE_POSITION) != 0;

        /// <summary>
        /// A length of 0 given to the constructor is kept as a real length of 0; only a negative
        /// one falls back to the stream.
        /// </summary>
        public long Length => _Length >= 0 ? _Length : _Stream.Length;

        public long Position
        {
            get { return IsEmulated ? _Position : _Stream.Position; }
            set
            {
                if (!IsEmulated)
                {
                    _Stream.Position = value;
                    return;
                }
                // An emulated stream can only be read forward, so an earlier offset cannot be
                // reached.
                if (value < _Position)
                    throw new NotSupportedException($"TypedStream {Name}: cannot move back from {_Position} to {value}.");
                while (_Position < value)
                {
                    // Skips in chunks no larger than the buffer; with 64 bytes, going from 0 to
                    // 200 takes reads of 64, 64, 64 and 8, or more reads if the stream returns
                    // fewer.
                    int n = _Stream.Read(_Buffer, 0, (int)Math.Min(_Buffer.Length, value - _Position));
                    if (n <= 0)
                        throw new EndOfStreamException($"TypedStream {Name}: offset {value} is past the end.");
                    _Position += n;
                }
            }
        }

        public void SetLength(long length)
        {
            _Stream.SetLength(length);
        }

        public void Flush()
        {
            _Stream.Flush();
        }

        private byte[] ReadBytes(long offset, int n)
        {
            Position = offset;
            if (_Buffer.Length < n) _Buffer = new byte[n];
            int done = 0;
            while (done < n)
            {
                // Stream.Read may return fewer bytes than asked, so this loops until n bytes are
                // in; a return of 0 means the stream ended early.
                int k = _Stream.Read(_Buffer, done, n - done);
                if (k <= 0)
                    throw new EndOfStreamException($"TypedStream {Name}: cannot read {n} bytes at offset {offset}.");
                done += k;
            }
            _Position = offset + n;
            // This is the shared buffer, so its bytes stay valid only until the next call on this
            // object.
            return _Buffer;
        }

        public unsafe T Read<T>(long offset) where T : unmanaged
        {
            byte[] buffer = ReadBytes(offset, sizeof(T));
            fixed (byte* p = buffer)
            {
                // Takes the first sizeof(T) bytes in the machine's byte order.
                return *(T*)p;
            }
        }

        public unsafe void Write<T>(long offset, T value) where T : unmanaged
        {
            Position = offset;
            if (_Buffer.Length < sizeof(T)) _Buffer = new byte[sizeof(T)];
            fixed (byte* p = _Buffer)
            {
                *(T*)p = value;
            }
            _Stream.Write(_Buffer, 0, sizeof(T));
            _Position = offset + sizeof(T);
        }

        public unsafe void ReadArray<T>(long offset, T[] buffer, int index, int n) where T : unmanaged
        {
            // Returning here keeps &buffer[index] from being taken on an empty array, where it
            // would throw.
            if (n <= 0) return;
            int size = n * sizeof(T);
            byte[] bytes = ReadBytes(offset, size);
            fixed (T* p = &buffer[index])
            {
                Marshal.Copy(bytes, 0, (IntPtr)p, size);
            }
        }

        public unsafe void WriteArray<T>(long offset, T[] buffer, int index, int n) where T : unmanaged
        {
            if (n <= 0) return;
            // The byte count of the elements; for example, 10 doubles come to 80 bytes.
            int size = n * sizeof(T);
            Position = offset;
            if (_Buffer.Length < size) _Buffer = new byte[size];
            fixed (T* p = &buffer[index])
            {
                Marshal.Copy((IntPtr)p, _Buffer, 0, size);
            }
            _Stream.Write(_Buffer, 0, size);
            _Position = offset + size;
        }

        public void Dispose()
        {
            // A stream flagged LEAVE_OPEN stays open for its owner.
            if ((_Mode & Mode.LEAVE_OPEN) == 0)
            {
                _Stream.Dispose();
            }
        }
    }
}
