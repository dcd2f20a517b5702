/*
 * Exercises an InfoServer over loopback sockets. Each socket test builds its configuration the way
 * the window does, starts the server with a logging callback and the shared cancellation token,
 * and then acts as TCP and UDP clients. A local TcpListener plays the map server. Status lines
 * come back as !AIVDM sentences and are checked against a recomputed XOR checksum, while NMEA
 * lines sent in must reach the map server prefixed with the vessel name. The last two tests check
 * configuration behaviour without sockets: file filtering and default periods.
 */
using JalreDex;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class JalreDexTests : IDisposable
    {
        /// <summary>
        /// Handed to every InfoServer.Start and cancelled only in Dispose, so each test can assert
        /// that the run task is still incomplete at its end.
        /// </summary>
        readonly CancellationTokenSource _Cts = new CancellationTokenSource();
        /// <summary>
        /// Each entry is "source: message" from the server's log callback. StartServer polls it
        /// from the test thread while the server may still be adding to it, hence the concurrent
        /// queue.
        /// </summary>
        readonly ConcurrentQueue<string> _Log = new ConcurrentQueue<string>();
        readonly TcpListener _MapServer = new TcpListener(IPAddress.Loopback, 0);

        // Mono's Dispatcher lacks BeginInvoke(Delegate, object[]): the servers get none.
        public JalreDexTests()
        {
            // Started in the constructor so that LocalEndpoint already holds the real port and the
            // server's connection can queue before a test calls Accept.
            _MapServer.Start();
        }

        public void Dispose()
        {
            _Cts.Cancel();
            _MapServer.Stop();
        }

        string MapServerAddress(TcpListener listener) => "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Binds port 0, reads the port the system chose and releases it, so the InfoServer
        /// configuration gets a port number that was free a moment earlier.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls the condition every 20 ms and fails the test through Assert once the deadline
        /// passes, rather than blocking forever.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits up to the given seconds for the next queued connection. The 10 s receive timeout
        /// makes later reads fail instead of hang.
        /// </summary>
        static TcpClient Accept(TcpListener listener, int seconds = 10)
        {
            var task = listener.AcceptTcpClientAsync();
            Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "no connection");
            task.Result.ReceiveTimeout = 10000;
            return task.Result;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for. A return of 0 means the peer
        /// closed, which fails the test.
        /// </summary>
        static string ReadExactly(TcpClient client, int length)
        {
            var buffer = new byte[length];
            for (int n = 0; n < length;)
            {
                var r = client.GetStream().Read(buffer, n, length - n);
                Assert.True(r > 0, "connection closed");
                n += r;
            }
            return Encoding.ASCII.GetString(buffer);
        }

        /// <summary>
        /// Reads one byte at a time so that nothing after the CRLF is consumed from the stream. The
        /// returned line keeps its CRLF.
        /// </summary>
        static string ReadLine(TcpClient client)
        {
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n"))
                sb.Append(ReadExactly(client, 1));
            return sb.ToString();
        }

        static void Send(TcpClient client, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// An !AIVDM line carrying the text, with the XOR of the characters between '!' and '*'.
        /// </summary>
        static void AssertStatusLine(string text, string line)
        {
            // The status text is the sixth comma-separated field of the body, and the checksum
            // covers only the body, written as two upper-case hex digits.
            var body = "AIVDM,1,1,,A," + text + ",0";
            byte sum = 0;
            foreach (var c in body) sum ^= (byte)c;
            Assert.Equal("!" + body + "*" + sum.ToString("X2") + "\r\n", line);
        }

        /// <summary>
        /// As the window does: settings loaded from the .ini, fixed, then the InfoServer started.
        /// </summary>
        InfoServer StartServer(string mapServer, string vessel, out Task run)
        {
            // The .ini holds JSON. The doubled braces in the interpolated string produce literal
            // braces, and Invariant keeps the port digits free of culture formatting.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllText(path, FormattableString.Invariant(
                $"{{\"FEP\":{{\"ShipName\":\"{vessel}\"}},\"InfoServer\":{{\"Port\":{FreePort()},\"MapServer\":\"{mapServer}\"}}}}"));
            var config = FenneMex.Json.U.LoadFileOrDefault<JalreDexConfiguration>(path);
            File.Delete(path);
            // Run on the loaded configuration, just as on the window's path, before the InfoServer
            // is used.
            config.FixIfNeeded(null);
            run = config.InfoServer.Start(config.FEP.ShipName, (source, message) => _Log.Enqueue(source + ": " + message), _Cts.Token);
            // Start returns a long-running task, so readiness is taken from the "UDP: Started" log
            // entry; the server's log source and message are joined by ": ".
            WaitFor(() => _Log.Any(m => m.Contains("UDP: Started")));
            return config.InfoServer;
        }

        TcpClient ConnectClient(InfoServer server)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, server.Port);
            client.ReceiveTimeout = 10000;
            return client;
        }

        [Fact]
        public void StatusBroadcastReachesAllClients()
        {
            // An empty MapServer keeps this test free of a map server connection.
            var server = StartServer("", "VESSEL", out var run);
            using (var a = ConnectClient(server))
            using (var b = ConnectClient(server))
            {
                // Each new client first gets the last status.
                AssertStatusLine("Just started!", ReadLine(a));
                AssertStatusLine("Just started!", ReadLine(b));

                // The two identical broadcasts yield one line. The comma inside the status comes
                // out as ';', because commas separate the sentence fields.
                server.BroadcastMessage("Depth 12,5 m");
                server.BroadcastMessage("Depth 12,5 m");
                server.BroadcastMessage("Idle");
                foreach (var client in new[] { a, b })
                {
                    AssertStatusLine("Depth 12;5 m", ReadLine(client));
                    AssertStatusLine("Idle", ReadLine(client));
                }
                // A client connecting later gets the latest status.
                using (var c = ConnectClient(server))
                    AssertStatusLine("Idle", ReadLine(c));
            }
            // The server keeps running after clients disconnect.
            Assert.False(run.IsCompleted);
        }

        [Fact]
        public void NmeaLinesOverTcpAndUdpReachTheMapServerPrefixed()
        {
            var server = StartServer(MapServerAddress(_MapServer), "VESSEL", out var run);
            using (var map = Accept(_MapServer))
            using (var client = ConnectClient(server))
            using (var udp = new UdpClient())
            {
                WaitFor(() => server.IsClientConnected);
                // Lines are forwarded once the queue is drained on connecting.
                Thread.Sleep(200);
                // Discards the status line that every new client gets first.
                ReadLine(client);
                Send(client, "$GPGGA,1*00\r\n$GPHDT,2*00\r\n");
                // Two lines sent in one write arrive as two lines, each with "VESSEL" in front: 2
                // × 19 = 38 bytes.
                Assert.Equal("VESSEL$GPGGA,1*00\r\nVESSEL$GPHDT,2*00\r\n", ReadExactly(map, 38));
                var datagram = Encoding.ASCII.GetBytes("$GPVTG,3*00\r\n");
                // The UDP datagram goes to the same port number as the TCP clients and is
                // forwarded like a TCP line.
                udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                Assert.Equal("VESSEL$GPVTG,3*00\r\n", ReadExactly(map, 19));
            }
            Assert.False(run.IsCompleted);
        }

        [Fact]
        public void EmptyMapServerWaitsAndAChangeReconnects()
        {
            var server = StartServer("", "V", out var run);
            using (var client = ConnectClient(server))
            {
                ReadLine(client);
                // Every eighth line publishes the batch.
                var lines = Enumerable.Range(1, 9).Select(i => "$GPGGA," + i).ToArray();
                // Nine lines are sent; only the first eight form a published batch, and the ninth
                // stays pending.
                Send(client, string.Join("\r\n", lines) + "\r\n");
                WaitFor(() => server.LastLinesReceived != null);
                // The batch is joined with Environment.NewLine, not the CRLF it arrived with.
                Assert.Equal(string.Join(Environment.NewLine, lines.Take(8)), server.LastLinesReceived);
                Assert.False(server.IsClientConnected);
                Assert.False(run.IsCompleted);

                server.MapServer = MapServerAddress(_MapServer);
                using (var first = Accept(_MapServer))
                {
                    WaitFor(() => server.IsClientConnected);
                    // A change before the queue is drained on connecting is dropped.
                    Thread.Sleep(200);
                    var second = new TcpListener(IPAddress.Loopback, 0);
                    second.Start();
                    try
                    {
                        // Changing the address makes the server drop the first connection; Read
                        // returning 0 below proves that it closed. Accept waits up to 30 s for the
                        // reconnect.
                        server.MapServer = MapServerAddress(second);
                        using (var map = Accept(second, 30))
                        {
                            Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
                            WaitFor(() => server.IsClientConnected);
                            Thread.Sleep(200);
                            Send(client, "$GPHDT,1\r\n");
                            // The prefix is the configured vessel name "V": 1 + 8 + 2 = 11 bytes.
                            Assert.Equal("V$GPHDT,1\r\n", ReadExactly(map, 11));
                        }
                    }
                    finally { second.Stop(); }
                }
            }
        }

        [Fact]
        public void EnumerateFilesInLocalDirectorySkipsDatedLastHistoryFiles()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                // Only names with a number between the date and "LAST" are skipped, in either
                // case. The plain dated "__LAST" file and other files are kept.
                foreach (var name in new[] { "SURVEY2020.dtm", "2020-01-02__5__LAST.DTM", "2020-01-02__17__last_tug.dtm", "2020-01-02__LAST.DTM" })
                    File.WriteAllText(Path.Combine(dir, name), "");
                var config = new JalreDexConfiguration { LocalDirectory = dir };
                // Ordinal sort for a fixed order: '2' sorts before 'S'.
                Assert.Equal(new[] { "2020-01-02__LAST.DTM", "SURVEY2020.dtm" },
                    config.EnumerateFilesInLocalDirectory("*.*").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void NewAndLoadedConfigurationsHoldTheDeclaredPeriods()
        {
            // The window's fallback for an unreadable .ini, and a first run with no .ini.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            // The GUID path was never written, so LoadFileOrDefault has no file to read.
            foreach (var config in new[] { new JalreDexConfiguration(), FenneMex.Json.U.LoadFileOrDefault<JalreDexConfiguration>(path) })
            {
                config.FixIfNeeded(null);
                Assert.Equal((JalreDexConfiguration.DEFAULT_CHECK_PERIOD_SEC, JalreDexConfiguration.DEFAULT_DOWNLOAD_LAST_INTERVAL_HOURS, JalreDexConfiguration.DEFAULT_LOG_UPLOAD_PERIOD_MINUTES),
                    (config.RemoteCheckPeriodSec, config.AutoDownloadLastIntervalHours, config.LogUploadPeriodMinutes));
            }
        }
    }
}
