/*
 * Turns UDP datagrams arriving on one port into a lazy sequence of NMEA-style text lines. The
 * method is an iterator, so the socket is created and bound only when enumeration starts, and
 * disposing the enumerator closes it. Every datagram is scanned byte by byte into one
 * StringBuilder that persists across datagrams. A line split over several packets is therefore
 * joined, while a carriage return, a line feed or a '$' ends the current line. The enumerating
 * thread blocks while it waits, and cancellation ends the loop and then throws
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex.NMEA
{
    public static class UdpReceiver
    {
        /// <summary>
        /// log receives the method name and a message, and it may be null. Each byte is cast
        /// straight to a char, so only single-byte ASCII text comes through unchanged.
        /// </summary>
        public static IEnumerable<string> ReceiveNmeaStream(int listenPort, Action<string, string> log, CancellationToken cancellationToken)
        {
            const int buffer_size = 16384;
            var buffer = new byte[buffer_size];
            var as_buffer = new ArraySegment<byte>(buffer);

            var ep = new IPEndPoint(IPAddress.Any, 0);

            StringBuilder sb = new StringBuilder();
            // t0 marks when the text in sb was last started or ended. A datagram that arrives more
            // than MAX_TIME_FOR_LINE later discards the unfinished text.
            var t0 = DateTime.UtcNow;
            var MAX_TIME_FOR_LINE = TimeSpan.FromSeconds(3);
            using (var udpClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                var localEP = new IPEndPoint(IPAddress.Any, listenPort);
                while (true)
                {
                    try
                    {
                        // ReuseAddress must be set before Bind to take effect. A failed bind is
                        // retried every 60 seconds until it succeeds, and a cancellation during
                        // that wait surfaces as an exception from the delay.
                        udpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        udpClient.Bind(localEP);
                        break;
                    }
                    catch (Exception exc)
                    {
                        log?.Invoke(nameof(ReceiveNmeaStream), FormattableString.Invariant($"UDP: Cannot bind to {localEP} because {exc.Message}; delay 60 seconds."));
                        Task.Delay(60000, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                log?.Invoke(nameof(ReceiveNmeaStream), FormattableString.Invariant($"UDP: Started on {localEP}"));
                // This delay never completes on its own, only when the token is cancelled. WhenAny
                // below therefore wakes for whichever comes first, a datagram or cancellation.
                var task_cancel = Task.Delay(-1, cancellationToken);
                var task_receive = udpClient.ReceiveFromAsync(as_buffer, SocketFlags.None, ep);
                while (!cancellationToken.IsCancellationRequested)
                {
                    var first_completed = Task.WhenAny(task_cancel, task_receive).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (first_completed == task_cancel) { break; }
                    var ret = task_receive.Result;
                    var received = buffer;
                    // ReceiveFromAsync uses the endpoint only as a template for the sender
                    // address, so each call gets a fresh any-address endpoint.
                    ep = new IPEndPoint(IPAddress.Any, 0);
                    // The next receive is started before this datagram is processed, into a new
                    // buffer, so a datagram arriving while yield suspends cannot overwrite this one.
                    buffer = new byte[buffer_size];
                    task_receive = udpClient.ReceiveFromAsync(new ArraySegment<byte>(buffer), SocketFlags.None, ep);
                    if (ret.ReceivedBytes > 0)
                    {
                        // https://gpsd.gitlab.io/gpsd/NMEA.html#_general_structure
                        //   Specification says: sentences, limited to 82 chars including beginning $ and ending <CR><LF>
                        //
                        // but is just a suggestion:
                        //   Receivers that can accept unlimited length sentences must be prepared for the possibility
                        //   that misbehaving talkers may send them, possibly without the final <CR><LF> to end them.

                        bool sb_was_empty = sb.Length == 0;
                        int processing_count = 0;
                        var utc_now = DateTime.UtcNow;
                        if (utc_now.Subtract(t0) > MAX_TIME_FOR_LINE)
                        {
                            sb.Clear();
                            t0 = utc_now;
                        }

                        for (int i = 0; i < ret.ReceivedBytes; i++)
                        {
                            var by = received[i];
                            // CR, LF and '$' each end the pending line. CR+LF yields one line and
                            // not an empty one, because sb is already empty after the CR. A '$' is
                            // then kept as the first char of the next line.
                            if (by == 0x0D || by == 0x0A || by == 0x24)
                            {
                                if (sb.Length > 0)
                                {
                                    processing_count++;
                                    yield return sb.ToString();
                                    sb.Clear();
                                }
                                if (by == 0x24) { sb.Append((char)by); }
                                t0 = utc_now;
                            }
                            else
                            {
                                if (sb.Length == 0)
                                {
                                    t0 = utc_now;
                                }
                                sb.Append((char)by);
                                // Text that grows past 500 chars without a delimiter is dropped,
                                // together with the rest of this datagram.
                                if (sb.Length > 500) { sb.Clear(); t0 = utc_now; break; }// strange input!
                            }
                        }
                        if (sb_was_empty && processing_count == 0 && sb.Length > 0)
                        {
                            // Special case: Sender transmitted one(!) complete sentence
                            //   without line ending CR+LF. Process it immediately.
                            var s = sb.ToString();
                            // The text is accepted only when it starts with '$', holds no second
                            // '$' and has '*' three chars from the end, as in
                            // "$PFEC,GPatt,346.7,-2.9,0.1*6A". Otherwise it waits for a delimiter
                            // in a later datagram.
                            if (s.Length > 5 && s[0] == '$' && s.IndexOf('$', 1) < 0 && s[s.Length - 3] == '*')
                            {
                                yield return s;
                                sb.Clear();
                                t0 = utc_now;
                            }
                        }
                    }
                    else
                    {
                        // A zero-byte receive ends the sequence. That end is normal, with no
                        // exception, unless cancellation was also requested.
                        log?.Invoke(nameof(ReceiveNmeaStream), "UDP problem");
                        break;
                    }
                }
            }
            // Reached after cancellation or after a zero-byte receive, and only cancellation
            // throws here.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
