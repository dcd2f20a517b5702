/*
 * Runs a line-oriented TCP server. Start binds a listening socket and launches an accept loop,
 * which also publishes the byte counter and calls OnTimer every 200 ms. Each accepted socket
 * becomes a TConnection with its own write queue and a read-loop task that receives data, splits
 * it into CR-terminated lines for the virtual callbacks, and sends queued buffers one at a time.
 * The connection list is shared by these loops and Broadcast under a lock, while a UI copy is
 * updated through a WPF Dispatcher or a Windows Forms Control. Stop cancels a linked token source,
 * ending the accept loop and every read loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using System.Windows.Threading;

namespace FenneMex.Internet
{
    /// <summary>
    /// Per-client state filled in by the accept loop; the read loop uses Socket and drains
    /// WriteQueue, and LineBuilder carries a partial line across receives.
    /// </summary>
    public class GenericConnection
    {
        public Socket Socket;
        public Task Task;
        /// <summary>
        /// Buffers posted here are sent in order, each completely before the next is taken.
        /// </summary>
        public BufferBlock<byte[]> WriteQueue;
        public readonly StringBuilder LineBuilder = new StringBuilder();
        // Keep this for Stats, since socket might be already closed by then
        public string RemoteEndPoint;
    }

    public class GenericServer<TConnection> : PropertyChangedNotifier
        where TConnection : GenericConnection, new()
    {
        /// <summary>
        /// When the builder already holds more than this many chars, it is cleared before the next
        /// char is appended, so a partial line never exceeds MAX_LINE_LENGTH + 1 chars.
        /// </summary>
        public const int MAX_LINE_LENGTH = 100000;

        private string _Message;
        public string Message
        {
            get { return _Message; }
            private set { SetPropertyAndNotifyIfNeeded(ref _Message, value); }
        }
        /// <summary>
        /// Only the latest message is kept, in the notifying Message property; earlier ones are
        /// overwritten.
        /// </summary>
        protected void Log(string message)
        {
            Message = message;
        }

        private bool _IsRunning;
        public bool IsRunning
        {
            get { return _IsRunning; }
            private set { SetPropertyAndNotifyIfNeeded(ref _IsRunning, value); }
        }

        /// <summary>
        /// Mirrors Connections but is changed only through the dispatcher or control, so UI
        /// bindings see changes on their own thread; with neither set it is never updated.
        /// </summary>
        private ObservableCollection<TConnection> _ConnectionsUI = new ObservableCollection<TConnection>();
        /// <summary>
        /// The accept loop, every read loop and Broadcast all touch this list, so additions,
        /// removals and enumeration lock the list itself.
        /// </summary>
        protected List<TConnection> Connections = new List<TConnection>();

        private int _ConnectionCount;
        public int ConnectionCount
        {
            get { return _ConnectionCount; }
            private set { SetPropertyAndNotifyIfNeeded(ref _ConnectionCount, value); }
        }

        private int _BytesRead;
        public int BytesRead
        {
            get { return _BytesRead; }
            private set { SetPropertyAndNotifyIfNeeded(ref _BytesRead, value); }
        }

        /// <summary>
        /// Incremented with Interlocked from the read loops and copied into the notifying BytesRead
        /// only on the 200 ms tick, limiting change notifications.
        /// </summary>
        private int _RealBytesRead;

        #region Server fields
        private Socket _ServerSocket;
        private Task _ServerTask;
        private CancellationTokenSource _CancellationTokenSource;
        #endregion

        #region Dispatchers
        public ObservableCollection<TConnection> ConnectionsUI
        {
            get
            {
                return _ConnectionsUI;
            }
            set
            {
                SetPropertyAndNotifyIfNeeded(ref _ConnectionsUI, value);
            }
        }

        /// <summary>
        /// Checked before _Control when posting UI updates, so a set Dispatcher takes precedence.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }
        private readonly Control _Control;

        public GenericServer(Control windowsFormsDispatcher)
            : base(windowsFormsDispatcher)
        {
            _Control = windowsFormsDispatcher;
        }

        public GenericServer(Dispatcher wpfDispatcher)
            : base(wpfDispatcher)
        {
            Dispatcher = wpfDispatcher;
        }
        #endregion

        public GenericServer()
        {
        }

        #region Virtual methods
        /// <summary>
        /// Called for each received chunk before line splitting; data is the shared read buffer,
        /// valid only for length bytes and only until the next receive. Exceptions here are logged
        /// and do not close the connection.
        /// </summary>
        public virtual void OnDataReceived(TConnection connection, byte[] data, int length)
        {

        }

        /// <summary>
        /// The line excludes CR and LF; exceptions are logged without closing the connection.
        /// </summary>
        public virtual void OnLineReceived(TConnection connection, string Line)
        {
        }

        /// <summary>
        /// Called before the read loop starts; an exception here makes the accept loop remove and
        /// close the socket.
        /// </summary>
        public virtual void OnConnected(TConnection connection)
        {
        }

        /// <summary>
        /// Called after the connection has been removed from Connections and its socket closed.
        /// </summary>
        public virtual void OnDisconnected(TConnection connection)
        {
        }

        /// <summary>
        /// Called on the accept loop's 200 ms tick, right after BytesRead is refreshed.
        /// </summary>
        public virtual void OnTimer()
        {
        }
        #endregion

        /// <summary>
        /// Keeps one receive pending at all times, alongside either a pending fetch from WriteQueue
        /// or a pending send but never both, so sends stay ordered with one buffer in flight. End
        /// of stream, a zero-byte send, an error or cancellation all leave the loop through the
        /// finally cleanup.
        /// </summary>
        private async Task ReadClientLoopAsync(TConnection connection, CancellationToken cancellationToken)
        {
            Socket socket = connection.Socket;
            string client_name = connection.RemoteEndPoint;
            try
            {
                byte[] read_buffer = new byte[16384];
                ArraySegment<byte> read_buffer_segment = new ArraySegment<byte>(read_buffer);
                Task<int> task_write = null;
                var tcs_cancel = new TaskCompletionSource<bool>();
                // Cancellation completes tcs_cancel so WhenAny wakes even though these socket
                // calls take no token; the registration is disposed when the loop exits.
                using (cancellationToken.Register(s => tcs_cancel.TrySetResult(true), null))
                {
                    byte[] write_buffer = null;
                    int write_so_far = 0;
                    Task<int> task_read = socket.ReceiveAsync(read_buffer_segment, SocketFlags.None);
                    Task<byte[]> task_fetch = connection.WriteQueue.ReceiveAsync();
                    while (true)
                    {
                        Task which;
                        // With no buffer in hand, wait on the queue; while a send is pending, the
                        // queue is not read.
                        if (task_write == null)
                            which = await Task.WhenAny(task_read, task_fetch, tcs_cancel.Task);
                        else
                            which = await Task.WhenAny(task_read, task_write, tcs_cancel.Task);

                        if (which == tcs_cancel.Task)
                            throw new OperationCanceledException(cancellationToken);
                        if (task_read != null && which == task_read)
                        {
                            var read_count = task_read.Result;
                            // Zero bytes means the peer closed its sending side.
                            if (read_count <= 0)
                                break;

                            Interlocked.Add(ref _RealBytesRead, read_count);

                            try
                            {
                                OnDataReceived(connection, read_buffer, read_count);
                            }
                            catch (Exception ex)
                            {
                                Log("Problem:" + ex.Message);
                            }

                            // Extract some lines
                            for (int i = 0; i < read_count; i++)
                            {
                                var c = read_buffer[i];
                                if (c == '\r')
                                {
                                    var line = connection.LineBuilder.ToString();
                                    connection.LineBuilder.Clear();

                                    try
                                    {
                                        OnLineReceived(connection, line);
                                    }
                                    catch(Exception ex)
                                    {
                                        Log("Problem:" + ex.Message);
                                    }
                                }
                                else if (c != '\n')
                                {
                                    if (connection.LineBuilder.Length > MAX_LINE_LENGTH)
                                        connection.LineBuilder.Clear();
                                    connection.LineBuilder.Append((char)c);
                                }
                            }

                            // Queue next read
                            task_read = socket.ReceiveAsync(read_buffer_segment, SocketFlags.None);
                        }
                        else
                        {
                            if (task_write != null && which == task_write)
                            {
                                var write_count = task_write.Result;
                                if (write_count <= 0)
                                    break;

                                write_so_far += write_count;
                                // Partial sends continue from write_so_far: a 10000-byte buffer
                                // sent as 6000 then 4000 bytes reaches 10000 and is released,
                                // otherwise the next SendAsync starts at offset 6000.
                                if (write_so_far == write_buffer.Length)
                                {
                                    write_buffer = null;
                                    write_so_far = 0;
                                }
                            }

                            if (task_fetch != null && which == task_fetch)
                            {
                                // An empty array leads to a zero-byte send, which the write_count
                                // check above treats as closing the connection.
                                write_buffer = task_fetch.Result;
                                write_so_far = 0;
                            }

                            if (write_buffer == null)
                            {
                                task_write = null;
                                task_fetch = connection.WriteQueue.ReceiveAsync();
                            }
                            else
                            {
                                task_fetch = null;
                                task_write = socket.SendAsync(new ArraySegment<byte>(write_buffer, write_so_far, write_buffer.Length - write_so_far), SocketFlags.None);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log(client_name + ": " + ex.Message);
            }
            finally
            {
                // Runs on every exit; removal comes before closing so Broadcast stops posting to
                // this connection.
                lock (Connections)
                    Connections.Remove(connection);
                ConnectionCount = Connections.Count;
                connection.Socket.Close();
                var d = Dispatcher;
                if (d != null)
                    d.BeginInvoke(new Action(() => _ConnectionsUI.Remove(connection)));
                else
                    _Control?.BeginInvoke(new Action(() => _ConnectionsUI.Remove(connection)));
                OnDisconnected(connection);
            }
            // Reached after every exit, since the catch swallows errors, unless OnDisconnected
            // throws.
            Log(client_name + ": Disconnected.");
        }

        /// <summary>
        /// Keeps one accept and one 200 ms delay pending at a time. Read loops get the same token,
        /// so cancelling it ends them too; their tasks are stored in connection.Task and are not
        /// awaited here.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            var tcs_cancel = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(s => tcs_cancel.TrySetResult(true), null))
            {
                Exception ex_if_any = null;
                try
                {
                    var task_accept = _ServerSocket.AcceptAsync();
                    var task_delay = Task.Delay(200);
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var which = await Task.WhenAny(task_accept, task_delay, tcs_cancel.Task);

                        if (which == tcs_cancel.Task)
                            throw new OperationCanceledException(cancellationToken);
                        else if (which == task_accept)
                        {
                            // A failed accept is only logged and the loop keeps accepting.
                            if (task_accept.IsFaulted)
                            {
                                if (task_accept.Exception != null)
                                {
                                    Log(Utils.InnermostMessage(task_accept.Exception));
                                }
                            }
                            else
                            {
                                // Create connection and read from it
                                var connection = new TConnection()
                                {
                                    Socket = task_accept.Result,
                                    WriteQueue = new BufferBlock<byte[]>()
                                };
                                // If setup fails, the accepted socket is removed and closed and the
                                // loop continues accepting.
                                try
                                {
                                    // Saved as a string so logs and stats still have it after the
                                    // socket is closed.
                                    connection.RemoteEndPoint = connection.Socket.RemoteEndPoint.ToString();
                                    Log(string.Format("Connection from {0}", connection.Socket.RemoteEndPoint));
                                    lock (Connections)
                                        Connections.Add(connection);
                                    ConnectionCount = Connections.Count;
                                    var d = Dispatcher;
                                    if (d != null)
                                        d.BeginInvoke(new Action(() => _ConnectionsUI.Add(connection)));
                                    else
                                        _Control?.BeginInvoke(new Action(() => _ConnectionsUI.Add(connection)));
                                    OnConnected(connection);
                                    connection.Task = ReadClientLoopAsync(connection, cancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    lock (Connections)
                                        Connections.Remove(connection);
                                    ConnectionCount = Connections.Count;
                                    connection.Socket.Close();
                                    Log(Utils.InnermostMessage(ex));
                                    Console.WriteLine($"GenericServer: {Utils.InnermostMessage(ex)}");
                                    Exception exInner = Utils.InnermostException(ex);
                                    Console.WriteLine($"GenericServer: {exInner.StackTrace}");
                                }
                            }
                            // Re-armed after both successful and failed accepts.
                            task_accept = _ServerSocket.AcceptAsync();
                        }
                        else if (which == task_delay)
                        {
                            task_delay = Task.Delay(200);
                            // Publishes the Interlocked counter to the notifying property about
                            // five times a second.
                            BytesRead = _RealBytesRead;
                            OnTimer();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation counts as a normal stop and logs just "Stopped".
                    if (!(ex is OperationCanceledException))
                        ex_if_any = ex;
                }
                finally
                {
                    // Resets all server fields so Start can be called again; read loops are not
                    // waited for.
                    IsRunning = false;
                    _ServerSocket.Close();
                    _ServerSocket = null;
                    _CancellationTokenSource = null;
                    _ServerTask = null;
                    if (ex_if_any == null)
                        Log("Stopped");
                    else
                        Log("Stopped: " + ex_if_any.Message);
                }
            }
        }

        /// <summary>
        /// Returns the accept-loop task, which completes when the server stops; the caller's token
        /// is linked, so cancelling it or calling Stop both end the server.
        /// </summary>
        public Task Start(int portNumber, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (IsRunning)
                throw new Exception("Already started");
            try
            {
                _ServerSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);

                // Reuse address immediatly. (Avoid a problem with "address is already in use" when re-opening the port right after closing it)
                _ServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _ServerSocket.Bind(new IPEndPoint(IPAddress.Any, portNumber));
                _ServerSocket.Listen(20); // backlog of 20 pending connections
                _CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _ServerTask = AcceptLoopAsync(_CancellationTokenSource.Token);
                BytesRead = 0;
                _RealBytesRead = 0;
                Log(string.Format("Started at port {0}", portNumber));
                IsRunning = true;
                return _ServerTask;
            }
            catch (Exception ex)
            {
                // On failure the socket is closed and the exception rethrown, and IsRunning stays
                // false.
                _ServerSocket?.Close();
                Log("Not started: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only requests cancellation and returns at once; await the task from Start to know when
        /// shutdown has finished.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                throw new Exception("Already stopped");
            }
            if (_CancellationTokenSource != null)
                _CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Every queue receives the same array instance, so changing it afterwards changes what
        /// pending sends transmit.
        /// </summary>
        public void Broadcast(byte[] bytes)
        {
            lock (Connections)
                foreach (var connection in Connections)
                    connection.WriteQueue.Post(bytes);
        }
    }
}
