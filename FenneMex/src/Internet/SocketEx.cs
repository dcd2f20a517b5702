/*
 * Wraps a Socket with reads and writes that take a timeout and a cancellation token, plus a line
 * reader over ASCII input. ReadLineAsync fills _ReadBuffer until a CR or LF appears and keeps any
 * bytes after the line. ReadAsync hands those leftover bytes out before it receives from the
 * socket again, so the two read methods can be mixed on one connection. A receive left running by
 * a timed-out line read is kept in _PendingRead, and the next read of either kind collects it.
 * Each read and write method raises a property-changed notification when IsConnected differs
 * before and after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex.Internet
{
  public class SocketEx : PropertyChangedNotifier, IDisposable
  {
    private readonly Socket _Socket;
    private bool _IsDisposed;

    /// <summary>
    /// Holds bytes that were received but not yet returned, packed at the front in [0,
    /// _ReadBufferSize). ReadLineAsync creates it on first use, with 256 bytes.
    /// </summary>
    private byte[] _ReadBuffer;
    private int _ReadBufferSize;
    // A receive into _ReadBuffer that a timed-out or cancelled ReadLineAsync left running; the next
    // read takes its bytes.
    private Task<int> _PendingRead;

    public Socket Socket => _Socket;

    public SocketEx(SocketInformation socketInformation) => _Socket = new Socket(socketInformation);
    public SocketEx(SocketType socketType, ProtocolType protocolType) => _Socket = new Socket(socketType, protocolType);
    public SocketEx(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) => _Socket = new Socket(addressFamily, socketType, protocolType);

    /// <summary>
    /// The setter ignores any assigned value.
    /// </summary>
    public bool IsConnected { get => _Socket.Connected; set { } }

    public Task ConnectAsync(IPEndPoint ipEndpoint, TimeSpan timeout, CancellationToken cancellationToken = default)
    => AsyncEx.ExecuteWithCancel(
      tag: "SocketEx.ConnectAsync",
      task: _Socket.ConnectAsync(ipEndpoint),
      timeout: timeout,
      cancellationToken: cancellationToken);

    /// <summary>
    /// Returns up to arraySegment.Count bytes. When bytes are buffered, the call returns only those
    /// and does not read the socket, so it may return fewer bytes than the socket could supply.
    /// </summary>
    public async Task<int> ReadAsync(ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
      var was_connected = IsConnected;
      try
      {
        // The pending receive wrote its bytes after the buffered ones, so its count extends
        // _ReadBufferSize.
        if (_PendingRead != null)
        {
          _ReadBufferSize += await AsyncEx.ExecuteWithCancel("Socket.Receive", _PendingRead, timeout, cancellationToken);
          _PendingRead = null;
        }
        if (_ReadBufferSize > 0)
        {
          if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException("ReadAsync cancelled", cancellationToken); }

          // An empty segment leaves the buffered data untouched.
          if (arraySegment.Count == 0) { return 0; }

          // With 10 bytes buffered and a 4-byte segment, 4 bytes are copied, the other 6 shift to
          // the front, and _ReadBufferSize becomes 6.
          var c = Math.Min(_ReadBufferSize, arraySegment.Count);
          Array.Copy(_ReadBuffer, 0, arraySegment.Array, arraySegment.Offset, c);
          var residual = _ReadBufferSize - c;
          if (residual > 0)
          {
            Array.Copy(_ReadBuffer, c, _ReadBuffer, 0, residual);
          }
          _ReadBufferSize = residual;
          return c;
        }
        // This is reached only when nothing is buffered, so bytes go straight into the caller's
        // segment.
        return await AsyncEx.ExecuteWithCancel(
          tag: "Socket.Receive",
          task: _Socket.ReceiveAsync(arraySegment, SocketFlags.None),
          timeout: timeout,
          cancellationToken: cancellationToken);
      }
      finally
      {
        if (was_connected != IsConnected) { NotifyPropertyChanged(nameof(IsConnected)); }
      }
    }

    /// <summary>
    /// Returns the ASCII text before the first CR or LF, without the terminator. One timeout covers
    /// the whole call, however many receives it takes.
    /// </summary>
    public async Task<string> ReadLineAsync(int maxLineLength, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
      var was_connected = IsConnected;
      try
      {
        if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException("SocketEx.ReadLineAsync cancelled", cancellationToken); }

        if (_ReadBuffer == null)
        {
          _ReadBuffer = new byte[256];
          _ReadBufferSize = 0;
        }

        // If the buffered bytes already hold a complete line, no receive is started.
        var indx = IndxOfCrOrLf(_ReadBuffer, 0, _ReadBufferSize);
        // All receives below share this one delay, so the timeout limits the total wait rather
        // than each receive.
        var task_delay = Task.Delay(timeout, cancellationToken);
        // Takes over a receive left by an earlier timed-out call, so no second receive is started
        // into the same buffer region.
        Task<int> task_read = _PendingRead;
        _PendingRead = null;
        while (indx < 0)
        {
          if (_ReadBufferSize == _ReadBuffer.Length)
          {
            // When the buffer is full at or past maxLineLength with no CR or LF, the buffered
            // bytes are returned as the line. The rest of the line comes back from later calls.
            if (_ReadBufferSize >= maxLineLength)
            {
              var overlong = Encoding.ASCII.GetString(_ReadBuffer, 0, _ReadBufferSize);
              _ReadBufferSize = 0;
              return overlong;
            }
            // Expand the read buffer (or reset it)
            var new_buffer = new byte[Math.Min(maxLineLength, _ReadBufferSize * 2 + 256)];
            _ReadBuffer.CopyTo(new_buffer, 0);
            _ReadBuffer = new_buffer;
          }
          if (task_read == null)
          {
            task_read = _Socket.ReceiveAsync(new ArraySegment<byte>(_ReadBuffer, _ReadBufferSize, _ReadBuffer.Length - _ReadBufferSize), SocketFlags.None);
          }
          var t = await Task.WhenAny(new Task[] { task_read, task_delay });
          if (t == task_read)
          {
            var b = task_read.Result;
            // A completed receive of zero bytes means the peer closed the connection, and it is
            // raised as a SocketException.
            if (b <= 0)
            {
              throw new SocketException(10054);
            }
            task_read = null;
            var old = _ReadBufferSize;
            _ReadBufferSize += b;
            // Only the new bytes are scanned, because the earlier ones held no CR or LF.
            indx = IndxOfCrOrLf(_ReadBuffer, old, _ReadBufferSize);
          }
          else
          {
            // The receive stays running and is stored, so its bytes are not lost.
            _PendingRead = task_read;
            throw AsyncEx.ExceptionOfTimeoutOrCancellation("ReadLineAsync", task_read, task_delay, t, cancellationToken);
          }
        }
        var line = Encoding.ASCII.GetString(_ReadBuffer, 0, indx);
        indx++;
        // indx now points past the terminator. A following LF is skipped only if it is already
        // buffered.
        if (_ReadBuffer[indx - 1] == '\r' && indx < _ReadBufferSize && _ReadBuffer[indx] == '\n') { indx++; }
        var residual = _ReadBufferSize - indx;
        if (residual > 0)
        {
          Array.Copy(_ReadBuffer, indx, _ReadBuffer, 0, residual);
        }
        _ReadBufferSize = residual;
        return line;
      }
      finally
      {
        if (was_connected != IsConnected) { NotifyPropertyChanged(nameof(IsConnected)); }
      }
    }

    /// <summary>
    /// Makes a single send, which may transfer fewer bytes than the segment holds.
    /// </summary>
    public Task<int> WriteAsync(ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
      var was_connected = IsConnected;
      try
      {
        return AsyncEx.ExecuteWithCancel(
          tag: "Socket.Send",
          task: _Socket.SendAsync(arraySegment, SocketFlags.None),
          timeout: timeout,
          cancellationToken: cancellationToken);
      }
      finally
      {
        if (was_connected != IsConnected) { NotifyPropertyChanged(nameof(IsConnected)); }
      }
    }

    /// <summary>
    /// Keeps sending until the whole segment has gone out, each send starting after the bytes
    /// already sent. One delay bounds the entire loop.
    /// </summary>
    public async Task WriteAllAsync(ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
      var was_connected = IsConnected;
      try
      {
        var task_delay = Task.Delay(timeout, cancellationToken);
        Task<int> task_write = null;
        int so_far = 0;
        while (so_far < arraySegment.Count)
        {
          if (task_write == null)
          {
            var array_segment = so_far == 0 ? arraySegment : new ArraySegment<byte>(arraySegment.Array, arraySegment.Offset + so_far, arraySegment.Count - so_far);
            task_write = _Socket.SendAsync(array_segment, SocketFlags.None);
          }
          var t = await Task.WhenAny(new Task[] { task_write, task_delay });
          if (t == task_write)
          {
            var b = task_write.Result;
            if (b <= 0)
            {
              throw new SocketException(10054);
            }
            else
            {
              so_far += b;
              task_write = null;
            }
          }
          else
          {
            // A send still running at the timeout is not kept for later.
            throw AsyncEx.ExceptionOfTimeoutOrCancellation("WriteAllAsync", task_write, task_delay, t, cancellationToken);
          }
        }
      }
      finally
      {
        if (was_connected != IsConnected) { NotifyPropertyChanged(nameof(IsConnected)); }
      }
    }

    /// <summary>
    /// Blocking version of WriteLineAsync, with no timeout: it loops until every byte of the line
    /// plus CR LF is sent.
    /// </summary>
    public void WriteLine(string line)
    {
      var was_connected = IsConnected;
      try
      {
        var buffer = Encoding.ASCII.GetBytes(line + "\r\n");
        var so_far = 0;
        while (so_far < buffer.Length)
        {
          var bytes = _Socket.Send(buffer, so_far, buffer.Length - so_far, SocketFlags.None);
          if (bytes <= 0)
          {
            throw new SocketException(10054);
          }
          so_far += bytes;
        }
      }
      finally
      {
        if (was_connected != IsConnected) { NotifyPropertyChanged(nameof(IsConnected)); }
      }
    }

    public Task WriteLineAsync(string line, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
      var buffer = Encoding.ASCII.GetBytes(line + "\r\n");
      return WriteAllAsync(new ArraySegment<byte>(buffer, 0, buffer.Length), timeout, cancellationToken);
    }

    /// <summary>
    /// Returns the index of the first CR or LF in [start, end), or -1 if there is none.
    /// </summary>
    private static int IndxOfCrOrLf(byte[] buffer, int start, int end)
    {
      for (int pos = start; pos < end; pos++)
      {
        var c = (char)buffer[pos];
        if (c == '\r' || c == '\n')
        {
          return pos;
        }
      }
      return -1;
    }

    public void Dispose()
    {
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Repeated calls do nothing once _IsDisposed is set. The socket is disposed only on the
    /// disposing path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (_IsDisposed) { return; }
      if (disposing)
      {
        _Socket.Dispose();
      }
      _IsDisposed = true;
    }
  }
}
