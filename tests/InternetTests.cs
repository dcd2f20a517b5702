/*
 * Runs the networking classes against real loopback sockets: a line-splitting generic server with
 * two clients and a failing setup hook, the SocketEx line reader with its timeouts and
 * cancellation, host name lookup, and the vessel server connection. Each wait is bounded by
 * TryTake timeouts, Task.WhenAny with a delay or a capped polling loop, so a hang shows up as a
 * failed assertion instead of a stuck run. FreeTcpPort and ReadLine are shared helpers. ReadLine
 * keeps any carriage return, which is why expected lines end in \r.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenneMex.Internet;
using Xunit;

namespace Tests
{
    public class InternetTests
    {
        internal static int FreeTcpPort()
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the code under test can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static async Task<string> ReadLine(TcpClient client)
        {
            var sb = new StringBuilder();
            var buffer = new byte[1];
            // Reads one byte at a time so nothing after the newline is consumed. It stops at '\n'
            // or at end of stream, drops the '\n' but keeps any '\r', and maps each byte straight
            // to a char.
            while (await client.GetStream().ReadAsync(buffer, 0, 1) == 1 && buffer[0] != '\n') { sb.Append((char)buffer[0]); }
            return sb.ToString();
        }

        class LineServer : GenericServer<GenericConnection>
        {
            /// <summary>
            /// A blocking collection lets the test thread wait, with a timeout, for lines that the
            /// server's connection handlers add.
            /// </summary>
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override void OnLineReceived(GenericConnection connection, string line) => Lines.Add(line);
        }

        class FailingServer : GenericServer<GenericConnection>
        {
            /// <summary>
            /// Throwing from the setup hook lets the test watch the server drop that client.
            /// </summary>
            public override void OnConnected(GenericConnection connection) => throw new Exception("setup failed");
        }

        [Fact]
        public async Task GenericServerSplitsLinesOfTwoClientsAndBroadcasts()
        {
            var server = new LineServer();
            var port = FreeTcpPort();
            var running = server.Start(port);
            using (var a = new TcpClient())
            using (var b = new TcpClient())
            {
                await a.ConnectAsync(IPAddress.Loopback, port);
                await b.ConnectAsync(IPAddress.Loopback, port);
                // The trailing "tw" has no terminator, so it must wait on a's connection until
                // "o\r" completes it as "two", even though b's data arrives in between.
                await a.GetStream().WriteAsync(Encoding.ASCII.GetBytes("one\r\ntw"), 0, 7);
                // CR LF counts as a single terminator: had the '\n' produced an empty line, the
                // second take would get that instead of "three".
                Assert.True(server.Lines.TryTake(out var first, 5000));
                Assert.Equal("one", first);
                // A lone '\r' also ends a line.
                await b.GetStream().WriteAsync(Encoding.ASCII.GetBytes("three\r"), 0, 6);
                Assert.True(server.Lines.TryTake(out var second, 5000));
                Assert.Equal("three", second);
                await a.GetStream().WriteAsync(Encoding.ASCII.GetBytes("o\r"), 0, 2);
                Assert.True(server.Lines.TryTake(out var third, 5000));
                Assert.Equal("two", third);

                // Waits up to 5 s for both connections to be counted, so the broadcast reaches
                // both clients.
                for (var i = 0; i < 50 && server.ConnectionCount < 2; i++) { await Task.Delay(100); }
                server.Broadcast(Encoding.ASCII.GetBytes("all\r\n"));
                Assert.Equal("all\r", await ReadLine(a));
                Assert.Equal("all\r", await ReadLine(b));
            }
            server.Stop();
            // Stop must let the task returned by Start finish; the delay caps the wait at 5 s.
            await Task.WhenAny(running, Task.Delay(5000));
            Assert.True(running.IsCompleted);
        }

        [Fact]
        public async Task GenericServerClosesAClientWhoseSetupFails()
        {
            var server = new FailingServer();
            var port = FreeTcpPort();
            var running = server.Start(port);
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                // Reading 0 bytes within 5 s means the server closed the socket after OnConnected
                // threw, and the zero count shows the connection was not kept.
                var read = client.GetStream().ReadAsync(new byte[1], 0, 1);
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                Assert.Equal(0, read.Result);
                Assert.Equal(0, server.ConnectionCount);
            }
            server.Stop();
            await Task.WhenAny(running, Task.Delay(5000));
        }

        [Fact]
        public async Task SocketExReadsLinesAndTimesOut()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var socket = new SocketEx(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                var accept = listener.AcceptTcpClientAsync();
                await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), TimeSpan.FromSeconds(5));
                using (var peer = await accept)
                {
                    Assert.True(socket.IsConnected);
                    // WriteLineAsync ends the line with CR LF, which ReadLine returns as
                    // "hello\r".
                    await socket.WriteLineAsync("hello", TimeSpan.FromSeconds(5));
                    Assert.Equal("hello\r", await ReadLine(peer));

                    await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ab\r\ncd\nrest"), 0, 11);
                    // The first line ends in CR LF and the second in a bare LF. The raw read after
                    // them returns the 4 bytes "rest" still held in the socket's buffer.
                    Assert.Equal("ab", await socket.ReadLineAsync(100, TimeSpan.FromSeconds(5)));
                    Assert.Equal("cd", await socket.ReadLineAsync(100, TimeSpan.FromSeconds(5)));
                    var raw = new byte[10];
                    Assert.Equal(4, await socket.ReadAsync(new ArraySegment<byte>(raw), TimeSpan.FromSeconds(5)));
                    Assert.Equal("rest", Encoding.ASCII.GetString(raw, 0, 4));

                    // With nothing to read, a 200 ms timeout throws TimeoutException, and a token
                    // cancelled after 200 ms wins over the 30 s timeout.
                    await Assert.ThrowsAsync<TimeoutException>(() => socket.ReadLineAsync(100, TimeSpan.FromMilliseconds(200)));
                    using (var cts = new CancellationTokenSource(200))
                        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => socket.ReadLineAsync(100, TimeSpan.FromSeconds(30), cts.Token));
                    // Bytes arriving after a timed-out or cancelled read go to the next read.
                    await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("late\r\n"), 0, 6);
                    Assert.Equal("late", await socket.ReadLineAsync(100, TimeSpan.FromSeconds(5)));

                    // A line longer than the 256-byte first buffer and maxLineLength comes in parts.
                    var longLine = new string('x', 300);
                    await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes(longLine + "\r\n"), 0, 302);
                    // The two reads together must rebuild all 300 characters, so no byte is lost
                    // between the parts.
                    Assert.Equal(longLine, await socket.ReadLineAsync(100, TimeSpan.FromSeconds(5)) + await socket.ReadLineAsync(100, TimeSpan.FromSeconds(5)));
                }
            }
            listener.Stop();
        }

        [Fact]
        public async Task DnsResolvesLiteralsAndLocalhost()
        {
            Assert.Equal(IPAddress.Parse("127.0.0.2"), await FenneMex.Internet.Dns.GetOneHostAddress("127.0.0.2", TimeSpan.FromSeconds(5), CancellationToken.None));
            // A literal address comes back unchanged, and localhost must resolve to an IPv4
            // address.
            Assert.Equal(AddressFamily.InterNetwork, (await FenneMex.Internet.Dns.GetOneHostAddress("localhost", TimeSpan.FromSeconds(5), CancellationToken.None)).AddressFamily);
        }

        [Fact]
        public async Task VesselServerConnectionDeliversPrefixedLinesAndFollowsTheAddress()
        {
            var first = new TcpListener(IPAddress.Loopback, 0);
            var second = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            second.Start();
            // Posted lines are sent with VesselName in front and CR LF after, as the expected
            // "Tug1$GPHDT,1.0,T*00\r" shows.
            var connection = new VesselServerConnection { VesselName = "Tug1", ServerAddress = "127.0.0.1:" + ((IPEndPoint)first.LocalEndpoint).Port };
            // The 60 s token bounds the whole test and is also what stops the connection at the
            // end.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var running = connection.Start(cts.Token);
                using (var client = await first.AcceptTcpClientAsync())
                {
                    while (!connection.IsConnected) { await Task.Delay(50); }
                    await Task.Delay(300); // lines queued while connecting are dropped
                    connection.PostLine("$GPHDT,1.0,T*00");
                    Assert.Equal("Tug1$GPHDT,1.0,T*00\r", await ReadLine(client));

                    // Changing ServerAddress while running must move the connection to the second
                    // listener.
                    connection.ServerAddress = "127.0.0.1:" + ((IPEndPoint)second.LocalEndpoint).Port;
                    using (var client2 = await second.AcceptTcpClientAsync())
                    {
                        while (!connection.IsConnected) { await Task.Delay(50); }
                        await Task.Delay(300);
                        connection.PostLine("$GPHDT,2.0,T*00");
                        Assert.Equal("Tug1$GPHDT,2.0,T*00\r", await ReadLine(client2));
                    }
                }
                cts.Cancel();
                // Cancelling must end the running task with OperationCanceledException or a
                // subclass of it.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
            }
            first.Stop();
            second.Stop();
        }

        [Fact]
        public async Task VesselServerConnectionConnectsOnceARefusingServerListens()
        {
            // Nothing listens on this port yet, so the first attempt is refused.
            var port = FreeTcpPort();
            var connection = new VesselServerConnection { ServerAddress = "127.0.0.1:" + port };
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var running = connection.Start(cts.Token);
                // Polls for up to 5 s for the refusal to be logged before the listener starts, so
                // the connect has to come from a retry.
                for (var i = 0; i < 100 && !connection.LogMessage.StartsWith("Cannot connect"); i++) { await Task.Delay(50); }
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // The retry, 10 s after the refusal, connects.
                var accept = listener.AcceptTcpClientAsync();
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(TimeSpan.FromSeconds(15))));
                // The accepted client is disposed and the listener stopped before cancelling.
                accept.Result.Dispose();
                listener.Stop();
                cts.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
            }
        }
    }
}
