using System;
using System.IO.Ports;
using System.Text;

namespace FenneMex.U
{
    /// <summary>
    /// A serial port read line by line. Open blocks while the port is open and reads it, so a caller
    /// retries by calling Open again; Dispose ends the reading and makes every later Open throw.
    /// </summary>
    public class SerialPortEx : PropertyChangedNotifier, IDisposable
    {
        private readonly object _Lock = new object();
        private SerialPort _Port;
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
            var port = new SerialPort(PortName, BaudRate) { ReadTimeout = 500 };
            lock (_Lock)
            {
                if (_IsDisposed) { throw new ObjectDisposedException(nameof(SerialPortEx)); }
                port.Open();
                _Port = port;
            }
            IsOpen = true;
            try
            {
                var buffer = new byte[4096];
                var line = new StringBuilder();
                while (!_IsDisposed)
                {
                    int count;
                    try
                    {
                        count = port.Read(buffer, 0, buffer.Length);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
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
                    _Port = null;
                    port.Close();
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
                _Port?.Write(buffer, offset, count);
            }
        }

        public void Dispose()
        {
            _IsDisposed = true;
        }
    }
}
