/*
 * Runs the map server assembly as a child process under mono against a temporary work directory
 * holding one project and one vessel. The test then drives the server as a web user over a
 * WebSocket and as a vessel over TCP. The constructor writes the settings and ini files, starts
 * the process and collects its standard output, so Connect can wait for the listening line. Send
 * and Receive exchange JSON objects whose top-level member names the request. Dispose stops the
 * process and deletes the directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The map server started as its README says, with a web user's own WebSocket client.
    /// </summary>
    public class WebUserTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "webuser-" + Guid.NewGuid().ToString("N"));
        readonly int _VesselPort = InternetTests.FreeTcpPort();
        readonly int _WebUserPort = InternetTests.FreeTcpPort();
        readonly Process _Server;
        readonly BlockingCollection<string> _Output = new BlockingCollection<string>();

        public WebUserTests()
        {
            Directory.CreateDirectory(Path.Combine(_Dir, "work", "Projects", "Harbour"));
            Directory.CreateDirectory(Path.Combine(_Dir, "work", "Vessels", "BOAT1"));
            // The test resolves WorkDirectory, SourceDirectory and WebDirectory against _Dir, the
            // folder holding settings.json, as work, source/Harbour and web/Harbour.
            File.WriteAllText(Path.Combine(_Dir, "settings.json"),
                $"{{ \"WorkDirectory\": \"work\", \"VesselPort\": {_VesselPort}, \"WebUserPort\": {_WebUserPort}, \"ExportIntervalSeconds\": 3600 }}");
            File.WriteAllText(Path.Combine(_Dir, "work", "Projects", "Harbour", "project.ini"),
                "{ \"SourceDirectory\": \"source/Harbour\", \"WebDirectory\": \"web/Harbour\", \"CoordinateSystem\": \"UTM35V\" }");
            File.WriteAllText(Path.Combine(_Dir, "work", "Vessels", "BOAT1", "vessel.ini"),
                "{ \"Prefix\": \"BOAT1\", \"ProjectName\": \"Harbour\", \"Parts\": [ { \"Name\": \"Vessel\", \"HeadingSentence\": \"GPHDT\" } ] }");
            // The assembly path comes from the referenced MapServer.Program type, and the settings
            // file is the only argument; both paths are quoted in case the temp path has spaces.
            _Server = Process.Start(new ProcessStartInfo("mono", $"\"{new Uri(typeof(MapServer.Program).Assembly.CodeBase).LocalPath}\" \"{Path.Combine(_Dir, "settings.json")}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            _Server.OutputDataReceived += (s, e) => { if (e.Data != null) _Output.Add(e.Data); };
            _Server.BeginOutputReadLine();
        }

        public void Dispose()
        {
            // Standard input is closed first, and the process is killed if it is still running
            // after 10 seconds, so the directory can then be deleted with everything the server
            // wrote.
            _Server.StandardInput.Close();
            if (!_Server.WaitForExit(10000))
                _Server.Kill();
            Directory.Delete(_Dir, true);
        }

        async Task<ClientWebSocket> Connect()
        {
            // Enumerating the BlockingCollection takes a snapshot without removing lines, so a
            // second Connect returns at once; after 30 s the assert reports all output so far.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !_Output.Any(l => l.Contains("Web user server: Listening")); )
            {
                Assert.True(DateTime.UtcNow < deadline, "the map server did not start: " + string.Join("\n", _Output));
                await Task.Delay(100);
            }
            var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_WebUserPort}/"), CancellationToken.None);
            return ws;
        }

        /// <summary>
        /// The anonymous object's property names become the JSON members, so new { ListAllRocks =
        /// true } goes out as {"ListAllRocks":true} in one text frame.
        /// </summary>
        static Task Send(ClientWebSocket ws, object message)
            => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString())), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// The next message holding the member, skipping the others (vessel log lines...).
        /// </summary>
        static async Task<JToken> Receive(ClientWebSocket ws, string member)
        {
            // The 15 second token bounds the whole wait, skipped messages included, not each read.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                while (true)
                {
                    var buffer = new byte[65536];
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (message[member] != null)
                        return message[member];
                }
            }
        }

        [Fact]
        public async Task WebUserLogsInAddsRocksGeotagsUploadsAndSeesTheVessel()
        {
            using (var ws = await Connect())
            {
                await Send(ws, new { Login = new { ProjectName = "Harbour", UserId = "u1", UserName = "Ann", IsSharing = true } });
                var login = await Receive(ws, "Login");
                Assert.True((bool)login["IsOk"]);
                Assert.Equal("Harbour", (string)login["ProjectName"]);

                // A sharing user's position comes back to the project's users and is logged.
                var ticks = new DateTime(2026, 12, 14, 1, 2, 3, DateTimeKind.Utc).Ticks;
                // TimestampNetUtc is in .NET ticks; the log line starts with them, followed by a
                // GGA sentence whose time 010203.000 comes from the same instant.
                await Send(ws, new { Position = new { TimestampNetUtc = ticks, Location = new[] { 27.0, 59.0 } } });
                var shared = await Receive(ws, "WebUserPosition");
                Assert.Equal("Ann", (string)shared["u1"]["Name"]);
                // The *.txt pattern must match just one file at this point; the *-log.txt file
                // read later also ends in .txt.
                var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(_Dir, "work", "WebUsers", "u1"), "*.txt").Single()).Single();
                Assert.StartsWith($"{ticks}:$GPGGA,010203.000,", log);
                Assert.True(FenneMex.NMEA.NMEA.IsChecksumOk(log.Substring(log.IndexOf('$'))));

                await Send(ws, new { AddRock = new { TimestampNetUtc = ticks, Location = new[] { 27.001, 59.001 }, Z = -3.456 } });
                // The server rounds Z to two decimals: -3.456 comes back as -3.46.
                Assert.Equal(-3.46, (double)(await Receive(ws, "AddRock"))["Z"], 6);
                await Send(ws, new { ListAllRocks = true });
                var rocks = (JArray)await Receive(ws, "ListAllRocks");
                Assert.Equal("u1", (string)rocks.Single()["Name"]);
                Assert.Equal(27.001, (double)rocks[0]["Location"][0], 4);
                await Send(ws, new { DeleteRock = new { Location = new[] { 27.001, 59.001 } } });
                await Receive(ws, "DeleteRock");
                await Send(ws, new { ConsoleLog = "page loaded" });
                await Send(ws, new { ListAllRocks = true });
                // ConsoleLog gets no awaited reply; reading the log only after the next
                // ListAllRocks reply relies on the server handling one socket's messages in order.
                Assert.Empty(await Receive(ws, "ListAllRocks"));
                Assert.EndsWith("page loaded", File.ReadAllText(Directory.GetFiles(Path.Combine(_Dir, "work", "WebUsers", "u1"), "*-log.txt").Single()).Trim());

                var index = Path.Combine(_Dir, "source", "Harbour", "Geotag", "index.json");
                // A geotag is created from a location alone, and its Key, returned in the reply,
                // is written to index.json under the project's source directory.
                await Send(ws, new { AddGeotag = new[] { 27.002, 59.002 } });
                var geotag = (string)(await Receive(ws, "AddGeotag"))["Key"];
                Assert.Contains(geotag, File.ReadAllText(index));
                await Send(ws, new { ChangeGeotag = new { Key = geotag, Value = new { Description = "Wreck" } } });
                Assert.Equal("Wreck", (string)(await Receive(ws, "ChangeGeotag"))["Value"]["Description"]);
                // The space in "p 1.jpg" becomes an underscore, and the image is stored under the
                // web directory in a folder named by the key.
                await Send(ws, new { UploadImageToGeotag = new { Key = geotag, Value = new { Name = "p 1.jpg", Data = "AQID" } } });
                Assert.Equal("p_1.jpg", (string)(await Receive(ws, "UploadImageToGeotag"))["Value"]);
                Assert.True(File.Exists(Path.Combine(_Dir, "web", "Harbour", "Geotag", geotag, "p_1.jpg")));
                Assert.Contains("Wreck", File.ReadAllText(index));
                await Send(ws, new { DeleteGeotag = geotag });
                Assert.Equal(geotag, (string)await Receive(ws, "DeleteGeotag"));
                Assert.DoesNotContain(geotag, File.ReadAllText(index));

                // Uploads are chunked by Offset: the first reply's Data[1] is "6", the six bytes
                // of "Hello ", and the chunk at offset 6 appends "world".
                await Send(ws, new { UploadFile = new { Path = "up", Name = "a.txt", Offset = 0, Data = Convert.ToBase64String(Encoding.ASCII.GetBytes("Hello ")) } });
                Assert.Equal("6", (string)(await Receive(ws, "UploadFile"))["Data"][1]);
                await Send(ws, new { UploadFile = new { Path = "up", Name = "a.txt", Offset = 6, Data = Convert.ToBase64String(Encoding.ASCII.GetBytes("world")) } });
                await Receive(ws, "UploadFile");
                Assert.Equal("Hello world", File.ReadAllText(Path.Combine(_Dir, "source", "Harbour", "up", "a.txt")));
                await Send(ws, new { UploadFile = new { Path = "..", Name = "b.txt", Offset = 0, Data = "" } });
                Assert.Contains("outside the project", (string)(await Receive(ws, "UploadFile"))["Message"]);

                // A vessel of the project sends its GGA to the vessel port.
                using (var vessel = new TcpClient())
                {
                    // The vessel line is its Prefix followed directly by a GGA sentence and CRLF;
                    // the server relays the position to the project's web user as VesselPosition,
                    // with index 1 of Location holding the Point's Y.
                    await vessel.ConnectAsync(IPAddress.Loopback, _VesselPort);
                    var gga = Encoding.ASCII.GetBytes("BOAT1" + FenneMex.NMEA.GGA.LineOf(DateTime.UtcNow, new System.Windows.Point(27.01, 59.01)) + "\r\n");
                    await vessel.GetStream().WriteAsync(gga, 0, gga.Length);
                    var vesselPosition = await Receive(ws, "VesselPosition");
                    Assert.Equal("BOAT1", (string)vesselPosition["Name"]);
                    Assert.Equal(59.01, (double)vesselPosition["Location"][1], 4);
                }
            }
            // An unknown project is answered with IsOk false on the open socket rather than by
            // closing it.
            using (var other = await Connect())
            {
                await Send(other, new { Login = new { ProjectName = "Nowhere", UserId = "u2" } });
                Assert.False((bool)(await Receive(other, "Login"))["IsOk"]);
            }
        }
    }
}
