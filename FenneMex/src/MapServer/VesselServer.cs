/*
 * Receives NMEA sentences and vessel status lines over TCP, through the base server, and over UDP
 * on the same port number. It works out which vessel each line belongs to and turns the line into
 * ToWebUser messages posted to VesselsBroadcastQueue. A receive loop splits UDP datagrams into
 * lines and passes them through a BufferBlock to a single consumer, which calls OnLineReceived,
 * the entry point that TCP lines use too. The first line that matches a vessel binds the
 * connection to it (SourceVessel), and later lines are checked only against that vessel. Start
 * creates one pre-bound connection shared by every UDP sender when a vessel named "TUG" exists,
 * and restarts whichever server stops until cancelled.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using FenneMex.Internet;
using FenneMex.MapServer.Messages;
using FenneMex.NMEA;
using FenneMex.U;

namespace FenneMex.MapServer
{
    public class VesselServer : GenericServer<VesselConnection>
    {
        static readonly char[] COMMAS = new char[] { ',' };

        public MapServerViewModel VM { get; set; }

        /// <summary>
        /// Start sets this to a connection already bound to the vessel named "TUG", or to null when
        /// there is no such vessel. When it is set, UdpServer routes every datagram through it, and
        /// GetVesselAndPartIfMatches then skips the prefix check for its lines.
        /// </summary>
        public VesselConnection SpecialConnection;
        public Vessel SpecialVessel;
        public IPEndPoint SpecialEndpoint;
        public UdpClient SpecialClient;

        /// <summary>
        /// Returns (v, part) when the line starts with the heading sentence of one of v's parts
        /// that contains a '$'. Otherwise it returns (v, null) when isSpecial is set, or when the
        /// line begins with v.Prefix followed directly by '$', and (null, null) in every other
        /// case. With Prefix "ABC", the line "ABC$GPGGA,..." matches because index 3 is '$', while
        /// "ABCD$GPGGA,..." does not.
        /// </summary>
        static (Vessel, VesselPart) GetVesselAndPartIfMatches(Vessel v, string line, bool isSpecial)
        {
            Vessel vessel = null;
            VesselPart vp = null;

            foreach (var part in v.Parts)
            {
                // Parts whose heading sentence has no '$' can't match here; OnLineReceived looks
                // them up later by the bare sentence type.
                if (!part.HeadingSentence.Contains('$'))
                    continue;
                if (!line.StartsWith(part.HeadingSentence))
                    continue;
                vessel = v;
                vp = part;
                break;
            }
            if (vessel != null)
                return (vessel, vp);

            if (isSpecial)
                return (v, null);

            // Guards the index read below, since the line needs at least one character after the
            // prefix.
            if (line.Length <= v.Prefix.Length)
                return (vessel, vp);
            if (!line.StartsWith(v.Prefix))
                return (vessel, vp);
            if (line[v.Prefix.Length] != '$')
                return (vessel, vp);

            return (v, null);
        }

        /// <summary>
        /// Accepts a line whose checksum is valid either as a whole or counted from its last '$'.
        /// This lets a prefixed line such as "ABC$GPGGA,...*hh" pass, and "$ABC$GPGGA,...*hh" as a
        /// datagram gives it. A '$' at index 0 only is already covered by the first check.
        /// </summary>
        static bool IsChecksumOkIgnoringPrefix(string s)
        {
            if (NMEA.NMEA.IsChecksumOk(s))
                return true;
            var i = s.LastIndexOf('$');
            if (i <= 0)
                return false;
            return NMEA.NMEA.IsChecksumOk(s.Substring(i));
        }

        /// <summary>
        /// Reads a non-NMEA status line, with the vessel prefix already removed, as comma-separated
        /// fields. It returns null for data starting with '$', or unless the second and third
        /// fields parse as numbers. A numeric first field is sent as PositionKm; any other first
        /// field is sent as a text status and remembered in vessel.LastStatus.
        /// </summary>
        static ToWebUser ParseVesselMessage(DateTime utcNow, Vessel vessel, string data)
        {
            if (data.StartsWith("$"))
                return null;
            var parts = data.Split(COMMAS);
            double status = 0, lat = 0, lon = 0;
            var bStatus = parts.Length > 0 && InvariantCultureUtils.TryParseFloat(parts[0], out status);
            var bLat = parts.Length > 1 && InvariantCultureUtils.TryParseFloat(parts[1], out lat);
            var bLon = parts.Length > 2 && InvariantCultureUtils.TryParseFloat(parts[2], out lon);

            if (bLat && bLon)
            {
                if (bStatus)
                    return new ToWebUser
                    {
                        VesselPosition = new VesselPosition
                        {
                            Name = vessel.Name,
                            PositionKm = status,
                        }
                    };
                // The status time stays null for the first text status. After that it keeps the
                // previous time while the text is unchanged and takes the current ticks when the
                // text changes. The sequence "Idle", "Idle", "Busy", "Busy" gives null, null, now,
                // and then that same time again.
                ulong? statusTimeNet = null;
                var prev = vessel.LastStatus;
                var newStatus = parts[0];

                if (prev != null)
                {
                    if (prev.Status == newStatus)
                        statusTimeNet = prev.StatusTimeNetUtc;
                    else
                        statusTimeNet = (ulong)utcNow.Ticks;
                }

                var pos = new VesselPosition
                {
                    Name = vessel.Name,
                    StatusTimeNetUtc = statusTimeNet,
                    Status = newStatus,
                };

                var r = new ToWebUser
                {
                    VesselPosition = pos,
                };
                vessel.LastStatus = pos;
                return r;
            }

            return null;
        }

        /// <summary>
        /// One received line, carried with its receive time and the sender's endpoint from the UDP
        /// receive loop to the consumer in UdpServer.
        /// </summary>
        public readonly struct NmeaMessageReceived
        {
            public readonly DateTime ReceivedTimeUtc;
            public readonly string NmeaLine;
            public readonly EndPoint RemoteEndPoint;

            public NmeaMessageReceived(DateTime timeUtc, string nmeaLine, EndPoint endPoint)
            {
                this.ReceivedTimeUtc = timeUtc;
                this.NmeaLine = nmeaLine;
                this.RemoteEndPoint = endPoint;
            }

            /// <summary>
            /// Builds one line from a whole datagram that wasn't split into lines. Without any
            /// '\r', the datagram is ASCII-decoded and trimmed. Otherwise the bytes before the last
            /// '\r' are copied one char per byte, with a '$' added in front unless the first byte
            /// already is one. "ABC$GPHDT,...*hh\r\n" gives "$ABC$GPHDT,...*hh", which
            /// OnLineReceived turns back into "ABC$GPHDT,...*hh".
            /// </summary>
            public static NmeaMessageReceived Create(DateTime utc_now, StringBuilder sb, SocketReceiveFromResult result, byte [] buffer)
            {
                int i0 = -1;

                for (var i = result.ReceivedBytes - 1; i >= 0; i--)
                {
                    if (buffer[i] == '\r')
                    {
                        i0 = i;
                        break;
                    }
                }
                string s;
                if (i0 < 0)
                {
                    s = Encoding.ASCII.GetString(buffer, 0, Math.Max(0, result.ReceivedBytes)).Trim();
                }
                else
                {
                    // The builder belongs to the receive loop and is reused for every datagram, so
                    // it has to be cleared first.
                    sb.Clear();
                    if (buffer[0] != '$')
                        sb.Append('$');
                    for (int i = 0; i < i0; i++)
                        sb.Append((char)buffer[i]);
                    s = sb.ToString();
                }

                return new NmeaMessageReceived(utc_now, s, result.RemoteEndPoint);
            }
        }

        /// <summary>
        /// Runs the receive loop for one bound socket. A datagram longer than 10 bytes that starts
        /// with '$' is split at every '\r' or '\n' into separate lines; any other datagram becomes
        /// a single line through NmeaMessageReceived.Create. All lines of one datagram share a
        /// single receive time. A zero-byte receive ends the loop, and the task then completes
        /// without an exception.
        /// </summary>
        private static async Task UdpProcessor(Socket socket, BufferBlock<NmeaMessageReceived> nmeaQueue)
        {
            // The buffer, segment and builder are reused for every datagram; posted lines are new
            // strings decoded from the buffer, so reusing it doesn't change them.
            var buffer = new byte[1500];
            var as_buffer = new ArraySegment<byte>(buffer);
            var remote_ep = new IPEndPoint(IPAddress.Any, 0);
            var sb = new StringBuilder();

            while (true)
            {
                var result = await socket.ReceiveFromAsync(as_buffer, SocketFlags.None, remote_ep);
                if (result.ReceivedBytes <= 0)
                    break;
                var utc_now = DateTime.UtcNow;
                if (result.ReceivedBytes > 10 && buffer[0] == '$')
                {
                    int i0 = 0;
                    for (int i = 0; i < result.ReceivedBytes; i++)
                    {
                        if (buffer[i] == '\r' || buffer[i] == '\n')
                        {
                            // Skips the empty span between the '\r' and '\n' of a CRLF pair, or
                            // between blank lines.
                            if (i0 < i)
                            {
                                var s = Encoding.ASCII.GetString(buffer, i0, i - i0);
                                var msg1 = new NmeaMessageReceived(utc_now, s, result.RemoteEndPoint);
                                nmeaQueue.Post(msg1);
                            }
                            i0 = i + 1;
                        }
                    }
                    // Handles a trailing line with no terminator: with 30 bytes received and
                    // i0 = 20, bytes 20..29 are decoded.
                    if (i0 < result.ReceivedBytes)
                    {
                        var s = Encoding.ASCII.GetString(buffer, i0, result.ReceivedBytes - i0);
                        var msg1 = new NmeaMessageReceived(utc_now, s, result.RemoteEndPoint);
                        nmeaQueue.Post(msg1);
                    }
                }
                else
                {
                    var msg = NmeaMessageReceived.Create(utc_now, sb, result, buffer);
                    nmeaQueue.Post(msg);
                }
            }
        }

        /// <summary>
        /// Binds a UDP socket on every IPv4 interface at listenPort and runs the receive loop until
        /// cancellation or until the loop ends. Cancellation returns normally, and leaving the
        /// using block disposes the socket. A loop that ends by itself becomes an
        /// ApplicationException, which wraps the loop's fault when there is one.
        /// </summary>
        private static async Task UdpProcessor(int listenPort, BufferBlock<NmeaMessageReceived> nmeaQueue, CancellationToken cancellationToken)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Address reuse has to be set before Bind to take effect.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                socket.Bind(new IPEndPoint(IPAddress.Any, listenPort));

                // A delay of -1 never finishes on its own, so this task completes, as cancelled,
                // only when the token fires; it acts as the cancellation branch of WhenAny.
                var task_cancel = Task.Delay(-1, cancellationToken);
                var task_processor = UdpProcessor(socket, nmeaQueue);

                var stopped = await Task.WhenAny(task_cancel, task_processor);
                if (stopped == task_cancel || cancellationToken.IsCancellationRequested)
                    return;

                if (stopped == task_processor)
                {
                    if (stopped.Exception == null)
                        throw new ApplicationException("UdpServer stopped for unknown reason");
                    else
                        throw new ApplicationException("Udpserver stopped", stopped.Exception);
                }
            }
        }

        /// <summary>
        /// Consumes the queue filled by the receive loop, which runs on the thread pool, and feeds
        /// each line to OnLineReceived from this single consumer, so lines are handled one at a
        /// time in queue order. It throws when the receive loop stops, which lets Start log the
        /// reason and restart the UDP side.
        /// </summary>
        private async Task UdpServer(int listenPort, CancellationToken cancellationToken)
        {
            try
            {
                var nmea_queue = new BufferBlock<NmeaMessageReceived>();
                var task_udp_processor = Task.Run(()=> UdpProcessor(listenPort, nmea_queue, cancellationToken));
                // The pending ReceiveAsync is kept across iterations and replaced only after its
                // result is taken, so a WhenAny won by the receive loop doesn't drop a queued
                // line.
                Task<NmeaMessageReceived> task_receive = null;
                // Without a special connection each sender gets its own, as a TCP client does.
                var udp_connections = new System.Collections.Generic.Dictionary<EndPoint, VesselConnection>();
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (task_receive == null)
                        task_receive = nmea_queue.ReceiveAsync(cancellationToken);
                    var stopped = await Task.WhenAny(task_receive, task_udp_processor);
                    if (stopped == task_receive)
                    {
                        var msg = task_receive.Result;
                        task_receive = null;
                        try
                        {
                            var connection = this.SpecialConnection;
                            // A new entry is added for each distinct remote endpoint and kept
                            // until this method returns, so each sender stays bound to the vessel
                            // its first matching line picked.
                            if (connection == null && !udp_connections.TryGetValue(msg.RemoteEndPoint, out connection))
                                udp_connections.Add(msg.RemoteEndPoint, connection = new VesselConnection());
                            this.OnLineReceived(connection, msg.NmeaLine);
                        }
                        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                        {
                            // A failing line is logged and skipped without stopping the server;
                            // during cancellation the filter lets the exception propagate instead.
                            VM.Log("Vessel TUG", Utils.InnermostMessage(ex));
                        }
                    }
                    // On cancel this throws OperationCanceledException, which ends the loop and
                    // runs the finally block.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (stopped == task_udp_processor)
                    {
                        var reason = stopped.Exception == null ? "Unknown" :
                            Utils.InnermostMessage(stopped.Exception);
                        VM.Log("UdpServer", $"Problem: {reason}");
                        if (stopped.Exception != null)
                            throw stopped.Exception;
                        else
                            throw new ApplicationException("UdpServer stopped for some unknown reason");
                    }
                }
            }
            finally
            {
                // SpecialClient is cleared on every exit, whether normal, faulted or cancelled.
                this.SpecialClient = null;
            }
        }

        private Position _LastPosition;
        public Position LastPosition
        {
            get => _LastPosition;
            set => this.SetPropertyAndNotifyIfNeeded(ref this._LastPosition, value);
        }

        /// <summary>
        /// Handles each received line, from TCP and from UDP alike. Lines whose checksum fails,
        /// even when counted from the last '$', are read as prefixed vessel status lines. All other
        /// lines are NMEA sentences: they are matched to a vessel, appended to that vessel's daily
        /// log file and parsed by sentence type. Each result goes through PostToWebUsers.
        /// </summary>
        public override void OnLineReceived(VesselConnection connection, string line)
        {
            // This exact line is dropped before any processing.
            if (line == "MJOLNERT$ECHDT,0.0,T*44")
                return;

            var utc_now = DateTime.UtcNow;

            if (!IsChecksumOkIgnoringPrefix(line))
            {
                var vessel = connection.SourceVessel;
                if (vessel == null) // connection doesn't know which vessel it's receiving for
                {
                    // The first vessel with a non-blank prefix that yields a status message binds
                    // the connection, so later lines skip this search.
                    foreach (var v in VM.Vessels)
                    {
                        var prefix = v.Prefix;
                        if (string.IsNullOrWhiteSpace(prefix))
                            continue;
                        if (!line.StartsWith(prefix))
                            continue;
                        var statusMessage = ParseVesselMessage(utc_now, v, line.Substring(prefix.Length));
                        if (statusMessage != null)
                        {
                            connection.SourceVessel = v;
                            PostToWebUsers(statusMessage);
                            break;
                        }
                    }
                }
                else
                {
                    // A bound connection tries only its own vessel's prefix; PostToWebUsers
                    // ignores the null returned for a line that doesn't parse as a status.
                    var prefix = vessel.Prefix;
                    if (!string.IsNullOrWhiteSpace(prefix) && line.StartsWith(prefix))
                    {
                        var statusMessage = ParseVesselMessage(utc_now, vessel, line.Substring(prefix.Length));
                        PostToWebUsers(statusMessage);
                    }
                }
                // Non-NMEA lines stop here whatever the outcome.
                return;
            }

            // Undoes the '$' that NmeaMessageReceived.Create adds before a prefixed line:
            // "$ABC$GPGGA,..." becomes "ABC$GPGGA,...", which is the form the prefix match below
            // expects.
            if (line.Count(c => c == '$') >= 2)
            {
                if (line[0] == '$')
                {
                    line = line.Substring(1);
                }
            }

            VesselPart part = null;
            Vessel target_vessel = null;

            // An unbound connection is bound to the first vessel in VM.Vessels whose parts or
            // prefix match. Once bound, only that vessel is tried, and for the special connection
            // any checksum-valid line is accepted.
            if (connection.SourceVessel == null)
            {
                foreach (var v in VM.Vessels)
                {
                    (target_vessel, part) = GetVesselAndPartIfMatches(v, line, false);

                    if (target_vessel != null)
                    {
                        connection.SourceVessel = target_vessel;
                        break;
                    }
                }
            }
            else
            {
                (target_vessel, part) = GetVesselAndPartIfMatches(connection.SourceVessel, line, this.SpecialConnection != null && object.ReferenceEquals(this.SpecialConnection, connection));
            }

            // Drops lines that matched no vessel.
            if (target_vessel == null || !object.ReferenceEquals(target_vessel, connection.SourceVessel))
                return;

            try
            {
                // Raw lines are appended to one file per local calendar day, named with year,
                // month and day digits, in the vessel's log directory. Any file error is
                // swallowed, so a failed write doesn't stop the line from being processed.
                var t = DateTime.Now;
                var logdir = Path.Combine(target_vessel.MyWorkDirectory, Vessel.LOG_DIRECTORY);
                Directory.CreateDirectory(logdir);
                File.AppendAllText(Path.Combine(logdir, FormattableString.Invariant($"{t.Year:D4}{t.Month:D2}{t.Day:D2}.txt")), line + "\r\n");
            }
            catch(Exception)
            {
            }

            var nmea_lines = line.Split(NMEA.NMEA.Separators);

            // The sentence type is the first field's text after its first '$', so "ABC$GPGGA"
            // gives "GPGGA". The EndsWith checks below accept any talker, such as "GNGGA".
            var i = nmea_lines[0].IndexOf('$');
            if (i < 0)
                return;
            var nmea_type = nmea_lines[0].Substring(i + 1);

            #region local functions

            // Declared here but also callable from the status branch above, as local functions
            // are; it captures connection and utc_now. It ignores a null message, lets the
            // connection attach a log line, then queues the message for broadcast.
            void PostToWebUsers(ToWebUser msg)
            {
                if (msg == null)
                    return;
                var logLine = connection.ProcessMessage(utc_now, msg);
                if (logLine != null)
                    msg.VesselLogLine = logLine;
                this.VesselsBroadcastQueue.Post(msg);
            }

            #endregion

            // GGA and GNS fixes update LastPosition and the vessel's last location; the Point
            // holds longitude as X and latitude as Y.
            if (nmea_type.EndsWith("GGA"))
            {
                var gga = NMEA.GGA.Create(nmea_lines);

                var motion = new Position()
                {
                    Name = target_vessel.Name,
                    Location = new Point(gga.Longitude, gga.Latitude),
                };

                this.LastPosition = motion;

                target_vessel.UpdateLastLocation(motion.Location.Value, utc_now);

                PostToWebUsers(new ToWebUser { VesselPosition = motion });
            }
            else if (nmea_type.EndsWith("VTG"))
            {
                var vtg = NMEA.VTG.Create(nmea_lines);

                var vpmsg = new VesselPosition()
                {
                    Name = target_vessel.Name,
                    SpeedKnots = vtg.SpeedKnots,
                    TrackDeg = vtg.TrackDeg,
                };
                // A VTG without a track value (vessel not moving) leaves the last track as it is.
                if (vpmsg.TrackDeg.HasValue)
                    target_vessel.UpdateLastTrack(vpmsg.TrackDeg.Value, utc_now);

                PostToWebUsers(new ToWebUser { VesselPosition = vpmsg });
            }
            else if (nmea_type.EndsWith("GNS"))
            {
                var gns = NMEA.GNS.Create(nmea_lines);

                var motion = new Position()
                {
                    Name = target_vessel.Name,
                    Location = new Point(gns.Longitude, gns.Latitude),
                };

                this.LastPosition = motion;

                target_vessel.UpdateLastLocation(motion.Location.Value, utc_now);

                PostToWebUsers(new ToWebUser { VesselPosition = motion });
            }
            else
            {
                // Any other sentence counts only when it belongs to a vessel part: either the part
                // matched by its heading-sentence prefix, or else one whose HeadingSentence equals
                // the type, such as "GPHDT". The fields are then read as an HDT heading.
                if (part == null)
                    part = target_vessel.Parts.FirstOrDefault(p => p.HeadingSentence == nmea_type);
                if (part == null)
                    return;

                var hdt = NMEA.HDT.Create(nmea_lines);
                var head = new VesselPartHeading()
                {
                    Name = part.Name,
                    VesselName = target_vessel.Name,
                    Heading = hdt.Heading,
                };
                // A part named "Vessel" also updates the vessel's own last track from its heading.
                if (head.Name == "Vessel")
                {
                    target_vessel.UpdateLastTrack(head.Heading, utc_now);
                }
                PostToWebUsers(new ToWebUser { VesselPartHeading = head });
            }
        }

        /// <summary>
        /// Every outgoing message from OnLineReceived and OnTimer is posted here.
        /// </summary>
        public BufferBlock<ToWebUser> VesselsBroadcastQueue = new BufferBlock<ToWebUser>();

        /// <summary>
        /// Polls every connection in Connections, under the lock on that list, for a pending log
        /// line, and broadcasts each one found as a VesselLogLine message.
        /// </summary>
        public override void OnTimer()
        {
            var utc_now = DateTime.UtcNow;
            lock (this.Connections)
                foreach (var c in this.Connections)
                {
                    var msg = c.FetchMessageIfAny(utc_now);
                    if (msg != null)
                    {
                        VesselsBroadcastQueue.Post(new ToWebUser { VesselLogLine = msg });
                    }
                }
        }

        /// <summary>
        /// Binds the special connection before either server starts, so UDP lines use it from the
        /// first datagram on. It then runs the TCP and UDP servers on the same port number, logs
        /// why either one stopped, and restarts it on the next pass.
        /// </summary>
        public async Task Start(int portNumber, CancellationToken cancellationToken = default(CancellationToken))
        {
            this.SpecialVessel = this.VM.Vessels.FirstOrDefault(v => string.Equals(v.Name, "TUG", StringComparison.InvariantCultureIgnoreCase));
            if (this.SpecialVessel == null)
                this.SpecialConnection = null;
            else
                this.SpecialConnection = new VesselConnection { SourceVessel = this.SpecialVessel };

            // Completes only by cancellation, which makes it the WhenAny branch for leaving the
            // loop.
            var task_cancel = Task.Delay(-1, cancellationToken);

            Task task_tcp = null, task_udp = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                if (task_tcp == null)
                {
                    VM.Log("Vessel server", "TCP starting");
                    task_tcp = base.Start(portNumber, cancellationToken);
                }
                if (task_udp == null)
                {
                    VM.Log("Vessel server", "UDP starting");
                    task_udp = UdpServer(portNumber, cancellationToken);
                }

                var stopped = await Task.WhenAny(task_tcp, task_udp, task_cancel);
                if (stopped == task_cancel)
                    break;
                if (stopped == task_tcp)
                {
                    var reason = stopped.Exception == null ? "Unknown" :
                        Utils.InnermostMessage(stopped.Exception);
                    VM.Log("Vessel server", "TCP server stopped because: " + reason);
                    task_tcp = null;
                }
                if (stopped == task_udp)
                {
                    var reason = stopped.Exception == null ? "Unknown" :
                        Utils.InnermostMessage(stopped.Exception);
                    VM.Log("Vessel server", "UDP server stopped because: " + reason);
                    task_udp = null;
                }
                // Waits ten seconds before restarting; a cancel during this wait throws
                // OperationCanceledException out of Start.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }
}
