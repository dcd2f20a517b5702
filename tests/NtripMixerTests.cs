/*
 * Tests the NTRIP mixer against a real caster and a pseudo-terminal that stands in for a GNSS
 * receiver. The fixture starts both once and shares them with every test of the class. The mixer
 * reads corrections from the caster and writes them to the receiver, and passes the receiver's
 * lines to its own TCP clients and to a map server peer with the vessel name as prefix. It also
 * sends position lines back to the caster, which relays them to Source. Each test builds a model
 * view with fresh ports and log file, starts it and cancels it through Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NtripMixer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The caster is rtklib's str2str (ntripc output, -b 1 relays what clients send back to its
    /// input; -s 0 keeps its input connected however long Source is silent, since Source accepts
    /// one connection only); its input is Source, a loopback listener of the test. The GNSS
    /// receiver is a socat pty whose other side connects to Gnss, another loopback listener.
    /// </summary>
    public class NtripMixerFixture : IDisposable
    {
        /// <summary>
        /// A GUID-named temporary directory holds the pty link and the mixers' log files.
        /// </summary>
        public readonly string Directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly int CasterPort = InternetTests.FreeTcpPort();
        public string PtyPath => Path.Combine(Directory, "ttyGNSS");
        public readonly Peer Source = new Peer();
        public readonly Peer Gnss = new Peer();
        readonly Process _Caster;
        readonly Process _Socat;

        /// <summary>
        /// Accepts one connection and keeps what it receives.
        /// </summary>
        public class Peer : IDisposable
        {
            readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
            readonly StringBuilder _Received = new StringBuilder();
            public readonly Task<TcpClient> Client;
            public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

            public Peer()
            {
                _Listener.Start();
                // Only the first connection is accepted. The continuation then reads from it until
                // the peer closes, appending under the same lock that Received takes.
                Client = _Listener.AcceptTcpClientAsync();
                Client.ContinueWith(async t =>
                {
                    var buffer = new byte[4096];
                    int n;
                    while ((n = await t.Result.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                        lock (_Received) { _Received.Append(Encoding.ASCII.GetString(buffer, 0, n)); }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }

            public string Received { get { lock (_Received) { return _Received.ToString(); } } }

            /// <summary>
            /// Blocks until a client has connected. text.Length is the byte count for ASCII text.
            /// </summary>
            public void Send(string text) => Client.Result.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);

            /// <summary>
            /// The client is closed only when one was accepted, since Client.Result would otherwise
            /// wait.
            /// </summary>
            public void Dispose() { _Listener.Stop(); if (Client.IsCompleted) Client.Result.Close(); }
        }

        public NtripMixerFixture()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Source is the caster's input, and its NTRIP output listens on CasterPort with mount
            // point MOUNT.
            _Caster = Run("str2str", $"-in tcpcli://127.0.0.1:{Source.Port} -out ntripc://user:pass@:{CasterPort}/MOUNT -b 1 -s 0");
            // socat links a pty at PtyPath to the Gnss listener. What the mixer writes to that
            // serial port reaches Gnss, and what Gnss sends is read from it.
            _Socat = Run("socat", $"pty,raw,echo=0,link={PtyPath} tcp:127.0.0.1:{Gnss.Port}");
            // Both the caster and socat must connect within 20 s, or the fixture fails.
            Assert.True(Source.Client.Wait(20000) && Gnss.Client.Wait(20000));
            // The caster is taken as ready once its port accepts a TCP connection.
            NtripMixerTests.WaitFor(() => { try { using (new TcpClient("127.0.0.1", CasterPort)) return true; } catch (SocketException) { return false; } });
            // The correction stream of a base station.
            Task.Run(async () => { for (int i = 0; Source.Client.Result.Connected; ++i) { Source.Send($"RTCM{i}."); await Task.Delay(200); } });
        }

        static Process Run(string program, string arguments)
        {
            // Output is read and thrown away so that a full pipe never stalls the tool.
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            // Each tool is killed and awaited for at most 5 s before the listeners stop and the
            // directory is deleted.
            foreach (var process in new[] { _Caster, _Socat }) { process.Kill(); process.WaitForExit(5000); process.Dispose(); }
            Source.Dispose();
            Gnss.Dispose();
            System.IO.Directory.Delete(Directory, true);
        }
    }

    public class NtripMixerTests : IClassFixture<NtripMixerFixture>
    {
        readonly NtripMixerFixture F;

        public NtripMixerTests(NtripMixerFixture fixture) { F = fixture; }

        /// <summary>
        /// Polls every 100 ms with a fixed 20 s limit; what names the awaited state in the failure
        /// message.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, string what = "condition")
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        NtripMixerModelView NewModelView(string password = "pass", string serialPort = null, string mapServer = "")
        {
            var config = new NtripMixerConfiguration
            {
                NtripHost = "127.0.0.1", NtripPort = F.CasterPort, NtripUsername = "user", NtripPassword = password, NtripStream = "MOUNT",
                SerialPortName = serialPort ?? Path.Combine(F.Directory, "missing"), MapServerAddress = mapServer, VesselName = "TUG",
            };
            // Each model view gets a fresh listening port and log file, so tests sharing the
            // fixture do not collide.
            return new NtripMixerModelView { Config = config, Port = InternetTests.FreeTcpPort(), LogFilePath = Path.Combine(F.Directory, Guid.NewGuid() + ".log") };
        }

        /// <summary>
        /// Cancels Start and checks that it ends as cancelled, soon.
        /// </summary>
        static void Stop(Task running, CancellationTokenSource cancellation)
        {
            cancellation.Cancel();
            // Cancelling must end the task within 10 s. Wait wraps the failure in an
            // AggregateException, so its inner exception is checked. A task still running makes
            // Wait return false, nothing is thrown and the assertion fails.
            var ex = Assert.ThrowsAny<Exception>(() => running.Wait(10000));
            Assert.IsAssignableFrom<OperationCanceledException>(ex.InnerException ?? ex);
        }

        [Fact]
        public async Task RefreshNtripStreamsListsTheMountPoints()
        {
            var mv = NewModelView();
            await mv.RefreshNtripStreams(CancellationToken.None);
            // The caster's source table lists the single mount point given to str2str.
            Assert.Equal(new[] { "MOUNT" }, mv.Config.NtripStreams);
        }

        [Fact]
        public void StartRelaysCorrectionsToTheReceiverAndItsLinesToCasterClientsAndMapServer()
        {
            using (var cancellation = new CancellationTokenSource())
            using (var mapServer = new NtripMixerFixture.Peer())
            using (var client = new TcpClient())
            {
                var mv = NewModelView(serialPort: F.PtyPath, mapServer: "127.0.0.1:" + mapServer.Port);
                var running = mv.Start(cancellation.Token);
                // mv.Port is the mixer's own server for TCP clients.
                client.Connect(IPAddress.Loopback, mv.Port);
                var fromClient = new StringBuilder();
                var reading = Task.Run(() => { var b = new byte[4096]; int n; while ((n = client.GetStream().Read(b, 0, b.Length)) > 0) lock (fromClient) fromClient.Append(Encoding.ASCII.GetString(b, 0, n)); });
                const string gga = "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47";
                // Sends again every 200 ms until every relay has been seen.
                WaitFor(() =>
                {
                    // Typed by the receiver: a heading line that only the TCP clients get, then a position.
                    F.Gnss.Send("$HEHDT,271.1,T*2E\r\n" + gga + "\r\n");
                    Thread.Sleep(200);
                    lock (fromClient)
                        return F.Gnss.Received.Contains("RTCM") && mapServer.Received.Contains("TUG" + gga + "\r\n")
                            && fromClient.ToString().Contains("$HEHDT") && fromClient.ToString().Contains(gga) && F.Source.Received.Contains(gga);
                }, "the relays");
                // The map server gets position lines only.
                Assert.DoesNotContain("HDT", mapServer.Received);
                // 4807.038 is 48 degrees 7.038 minutes = 48.1173, and 01131.000 is 11 + 31/60 =
                // 11.516667.
                Assert.Equal(48.1173, mv.GpsLatitude, 4);
                Assert.Equal(11.516667, mv.GpsLongitude, 4);
                Assert.StartsWith("Connected to 127.0.0.1:" + F.CasterPort + "/MOUNT", mv.NtripStatus);
                Stop(running, cancellation);
            }
        }

        [Fact]
        public void SendLastCoordinatesToNtripReachesTheCaster()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                var mv = NewModelView();
                var running = mv.Start(cancellation.Token);
                WaitFor(() => mv.NtripStatus?.StartsWith("Connected") == true, "the caster");
                mv.GpsLatitude = 10.5;
                mv.GpsLongitude = -20.25;
                mv.SendLastCoordinatesToNtrip();
                // 10.5 is 10 degrees 30 minutes N and -20.25 is 20 degrees 15 minutes W, so the
                // GGA carries 1030,N and 02015,W.
                WaitFor(() => F.Source.Received.Contains(",1030,N,02015,W,"), "the GGA at the caster's source");
                Stop(running, cancellation);
            }
        }

        [Fact]
        public void AWrongPasswordShowsInTheStatusAndTheLog()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                var mv = NewModelView(password: "wrong");
                var running = mv.Start(cancellation.Token);
                // The caster refuses the password with HTTP 401, and the status shows it.
                WaitFor(() => mv.NtripStatus?.Contains("401 Unauthorized") == true, "the refusal");
                Stop(running, cancellation);
                var log = File.ReadAllText(mv.LogFilePath);
                Assert.Contains("401 Unauthorized", log);
                // The missing serial port is retried and logged too.
                Assert.Contains("Serial port: ", log);
            }
        }

        [Fact]
        public void FixIfNeededFillsWhatTheIniFileLacks()
        {
            // Loaded as the window loads it.
            var config = JsonConvert.DeserializeObject<NtripMixerConfiguration>("{\"NtripHost\":\"caster\",\"NtripPort\":2101}",
                new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate });
            config.FixIfNeeded();
            // Host and port come from the JSON; every other value is a default.
            Assert.Equal(("caster", 2101, NtripMixerConfiguration.SERVER_PORT_DEFAULT, NtripMixerConfiguration.NTRIP_STREAM_DEFAULT, "", "COM1"),
                (config.NtripHost, config.NtripPort, config.ServerPort, config.NtripStream, config.NtripUsername, config.SerialPortName));
            Assert.Equal((59.24, 24.4), (config.GpsLatitude, config.GpsLongitude));
            Assert.Empty(config.NtripStreams);
        }
    }
}
