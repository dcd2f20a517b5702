using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace FenneMex.U
{
    /// <summary>
    /// A serial port read line by line. Open blocks while the port is open and reads it, so a caller
    /// retries by calling Open again; Dispose ends the reading (within half a second) and makes every
    /// later Open throw.
    /// </summary>
    public class SerialPortEx : PropertyChangedNotifier, IDisposable
    {
        private readonly object _Lock = new object();
        private Stream _Output;
        private volatile bool _IsDisposed;

        private string _PortName = "COM1";
        public string PortName
        {
            get { return _PortName; }
            set { SetPropertyAndNotifyIfNeeded(ref _PortName, value); }
        }

        private int _BaudRate = 115200;
        public int BaudRate
        {
            get { return _BaudRate; }
            set { SetPropertyAndNotifyIfNeeded(ref _BaudRate, value); }
        }

        private bool _IsOpen;
        public bool IsOpen
        {
            get { return _IsOpen; }
            private set { SetPropertyAndNotifyIfNeeded(ref _IsOpen, value); }
        }

        /// <summary>
        /// Raised on the reading thread for each line, without its CR or LF; empty lines are skipped.
        /// </summary>
        public event Action<string> LineReceived;

        /// <summary>
        /// Opens PortName at BaudRate and reads it until Dispose; throws when the port cannot be opened
        /// or fails while read (e.g. the device is gone).
        /// </summary>
        public void Open()
        {
            Stream input, output;
            lock (_Lock)
            {
                if (_IsDisposed) { throw new ObjectDisposedException(nameof(SerialPortEx)); }
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Mono's SerialPort sets DTR, which a pseudo terminal refuses: off Windows the device
                    // is read and written as a file, with the line settings it has (stty, socat).
                    input = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                }
                else
                {
                    var port = new SerialPort(PortName, BaudRate);
                    port.Open();
                    input = output = port.BaseStream;
                }
                _Output = output;
            }
            IsOpen = true;
            try
            {
                var buffer = new byte[4096];
                var line = new StringBuilder();
                while (true)
                {
                    var read = input.ReadAsync(buffer, 0, buffer.Length);
                    while (Task.WaitAny(new Task[] { read }, 500) < 0)
                    {
                        if (_IsDisposed) { return; }
                    }
                    var count = read.GetAwaiter().GetResult();
                    if (count == 0) { throw new EndOfStreamException(PortName + " has ended"); }
                    for (int i = 0; i < count; ++i)
                    {
                        var c = (char)buffer[i];
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                        }
                        else if (line.Length > 0)
                        {
                            LineReceived?.Invoke(line.ToString());
                            line.Clear();
                        }
                    }
                }
            }
            finally
            {
                lock (_Lock)
                {
                    _Output = null;
                    input.Dispose();
                    output.Dispose();
                }
                IsOpen = false;
            }
        }

        /// <summary>
        /// Writes the bytes when the port is open; drops them otherwise.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_Lock)
            {
                _Output?.Write(buffer, offset, count);
                _Output?.Flush();
            }
        }

        public void Dispose()
        {
            _IsDisposed = true;
        }
    }
}
