/*
 * Runs the map server both as a separate process and in-process. Each test gets its own temporary
 * copy of the sample tree: the constructor fills it and Dispose removes it. The process tests
 * rewrite its settings.json with free ports and start the server with redirected input and output.
 * They follow its progress only by counting lines of collected output until the expected messages
 * appear. The in-process tests load the Harbour project and the BOAT1 vessel through LoadSample,
 * then call the vessel server, track, partial-update, export and rock detection code directly on
 * DTM files written by WriteDtm and WriteZippedDtm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenneMex.DtmEx;
using FenneMex.MapServer;
using FenneMex.MapServer.Messages;
using Newtonsoft.Json.Linq;
using Xunit;
using DPoint = System.Drawing.Point;

namespace Tests
{
    public class MapServerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test works in its own
        /// directory and never sees another test's files.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "MapServerTests" + Guid.NewGuid().ToString("N"));
        // Local UTM35V coordinates near 24.73 E 59.43 N in cells of 20 m, on the 16-cell area grid.
        private const int X0 = 371000 / 20 / 16 * 16, Y0 = 6590000 / 20 / 16 * 16;

        public MapServerTests()
        {
            // The sample that the README starts, copied next to the tests by the build.
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The path below sample is kept, so the settings file and the work and source
                // subdirectories land at the same relative places under _Dir.
                var target = Path.Combine(_Dir, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            // An IOException, for example from a file still in use, leaves the directory in place
            // instead of failing the test.
            try { Directory.Delete(_Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Puts the prefix, the vessel name, before the dollar sign. The checksum XORs every
        /// character of body and prints the result as two upper-case hex digits after the star.
        /// </summary>
        private static string Nmea(string prefix, string body)
            => $"{prefix}${body}*{body.Aggregate(0, (c, ch) => c ^ ch):X2}";

        /// <summary>
        /// A .dtm file of areas of size x size cells of grid metres at (x, y) in cells, cell i holding depth(i).
        /// </summary>
        private static void WriteDtm(string path, Func<int, double> depth, params (int X, int Y)[] areas) => WriteDtm(path, 16, 20, depth, areas);

        /// <summary>
        /// Every area gets the same size * size values, depth(0) to depth(size * size - 1), and
        /// their minimum and maximum are passed as the area's depth range. Only the LAVd section
        /// gets content, and Flush writes it all before the document is disposed.
        /// </summary>
        private static void WriteDtm(string path, int size, double grid, Func<int, double> depth, params (int X, int Y)[] areas)
        {
            using (var doc = new Document(path, DocumentMode.WRITEONLY, new DocumentSettings(size, grid, new[] { SectionName.MUNi, SectionName.LAVd })))
            {
                foreach (var a in areas)
                {
                    // Recomputed for each area, so depth can depend only on the cell index. With
                    // the default 16 cells of 20 m, an area is 320 m square.
                    var values = Enumerable.Range(0, size * size).Select(depth).ToArray();
                    doc.AddEmptyArea(new DPoint(a.X, a.Y), DateTimeOffset.UtcNow, values.Min(), values.Max()).SetContent(SectionName.LAVd, values, 0, values.Length);
                }
                doc.Flush();
            }
        }

        private static void WriteZippedDtm(string zipPath, Func<int, double> depth, params (int X, int Y)[] areas)
        {
            // The .dtm is written beside the zip with the same base name, so East.zip holds an
            // entry East.dtm. It is deleted afterwards, leaving only the zip in the directory.
            var dtm = Path.ChangeExtension(zipPath, ".dtm");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            WriteDtm(dtm, depth, areas);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(dtm, Path.GetFileName(dtm));
            File.Delete(dtm);
        }

        /// <summary>
        /// Polls every 100 ms. Once the deadline has passed, the next false condition fails the
        /// test with message(), which in the process tests is the whole log so far. The condition
        /// is always checked at least once.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds, Func<string> message)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, message());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The server takes vessel lines by TCP and UDP on one port, so a port handed out for TCP
        /// is kept only if a UDP socket can bind it too; otherwise the loop asks for another. Both
        /// sockets are closed before the port is returned.
        /// </summary>
        private static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                try { using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port))) return port; }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Off Windows the executable runs under mono, with its quoted path before the settings
        /// path. Standard input is redirected because closing it is how the tests stop the server.
        /// Standard output and error go into one builder.
        /// </summary>
        private static Process StartServer(string settingsPath, StringBuilder output)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapServer.exe");
            bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var psi = new ProcessStartInfo(isWindows ? exe : "mono", (isWindows ? "" : $"\"{exe}\" ") + $"\"{settingsPath}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var process = Process.Start(psi);
            // The handlers run on other threads, so every access to output, here and in Count and
            // the log delegates, locks the builder. At the end of each stream e.Data is null and
            // adds an empty line.
            DataReceivedEventHandler append = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static int Count(StringBuilder output, string text)
        {
            // Counts matching lines, not occurrences, so a text that appears twice on one line
            // counts once.
            lock (output) return output.ToString().Split('\n').Count(l => l.Contains(text));
        }

        [Fact]
        public void Server_TakesVesselLinesByTcpAndUdp_AndExportsDroppedDtm()
        {
            var settingsPath = Path.Combine(_Dir, "settings.json");
            var settings = JObject.Parse(File.ReadAllText(settingsPath));
            // One port serves both TCP and UDP lines. ExportIntervalSeconds of 1 lets export
            // passes follow each other about once a second.
            int port = FreePort();
            settings["VesselPort"] = port;
            settings["WebUserPort"] = FreePort();
            settings["ExportIntervalSeconds"] = 1;
            var source = Path.Combine(_Dir, "source", "Harbour");
            var map = Path.Combine(_Dir, "map", "DTM");
            // A zipped DTM 5 km east is there from the start.
            WriteZippedDtm(Path.Combine(source, "East.zip"), i => -20, (X0 + 256, Y0));
            File.WriteAllText(settingsPath, settings.ToString());
            var output = new StringBuilder();
            using (var server = StartServer(settingsPath, output))
            {
                try
                {
                    Func<string> log = () => { lock (output) return output.ToString(); };
                    // The first pass exports the zipped DTM present at start-up, so exactly one
                    // SUCCESS for Harbour is expected before any vessel data is sent.
                    WaitFor(() => Count(output, "Harbour: SUCCESS") == 1 && Count(output, "Started at port") == 1, 60, log);
                    Assert.True(File.Exists(Path.Combine(_Dir, "web", "Harbour", "Task_ALL.geojson")));
                    // The file is reported by the entry name inside the zip, as WriteZippedDtm
                    // named it.
                    Assert.Equal(1, Count(output, "East.zip/East.dtm"));
                    var pngs = Directory.GetFiles(map, "*.png", SearchOption.AllDirectories);
                    int pngCount = pngs.Length;
                    // A tile holds the PNG alone: it ends with its IEND chunk.
                    var png = File.ReadAllBytes(pngs[0]);
                    // The IEND chunk is four type bytes followed by a four-byte CRC, so its type
                    // starts at Length - 8. Any bytes after the image would move it.
                    Assert.Equal("IEND", Encoding.ASCII.GetString(png, png.Length - 8, 4));

                    using (var tcp = new TcpClient("127.0.0.1", port))
                    using (var udp = new UdpClient())
                    {
                        // 5926.4000,N is 59 degrees 26.4 minutes = 59.44, and 02445.0000,E is 24 +
                        // 45/60 = 24.75, the values waited for below; the HDT line adds only a
                        // heading.
                        var lines = Nmea("BOAT1", "GPGGA,120000.00,5926.4000,N,02445.0000,E,1,08,1.0,5.0,M,0.0,M,,") + "\r\n" + Nmea("BOAT1", "GPHDT,123.4,T") + "\r\n";
                        tcp.GetStream().Write(Encoding.ASCII.GetBytes(lines), 0, lines.Length);
                        WaitFor(() => Count(output, "BOAT1 at longitude 24.750000 latitude 59.440000") == 1, 20, log);
                        // 5926.5000 gives 59 + 26.5/60 = 59.441667 and 02445.1000 gives 24 +
                        // 45.1/60 = 24.751667. The six-decimal log text proves this UDP line was
                        // read.
                        var datagram = Encoding.ASCII.GetBytes(Nmea("BOAT1", "GPGGA,120001.00,5926.5000,N,02445.1000,E,1,08,1.0,5.0,M,0.0,M,,") + "\r\n");
                        udp.Send(datagram, datagram.Length, "127.0.0.1", port);
                        WaitFor(() => Count(output, "BOAT1 at longitude 24.751667 latitude 59.441667") == 1, 20, log);
                    }
                    var rawLog = Directory.GetFiles(Path.Combine(_Dir, "work", "Vessels", "BOAT1", "Log")).Single();
                    // Two lines came by TCP and one by UDP, each kept in the raw log with its
                    // BOAT1 prefix.
                    Assert.Equal(3, File.ReadAllLines(rawLog).Count(l => l.StartsWith("BOAT1$GP")));

                    // A DTM dropped into the source directory is exported at the next pass.
                    WriteDtm(Path.Combine(source, "Depth.tmp"), i => -10 - i % 16 * 0.1, (X0, Y0));
                    // Written under another name and then renamed, so the file appears as
                    // Depth.dtm only when it is complete.
                    File.Move(Path.Combine(source, "Depth.tmp"), Path.Combine(source, "Depth.dtm"));
                    WaitFor(() => Count(output, "Harbour: SUCCESS") == 2, 120, log);
                    // The new area must add tiles beyond the count taken after the first pass.
                    Assert.True(Directory.GetFiles(map, "*.png", SearchOption.AllDirectories).Length > pngCount);
                    Assert.NotEmpty(Directory.GetFiles(map, "*.pbf", SearchOption.AllDirectories));
                    Assert.True(File.Exists(Path.Combine(_Dir, "web", "Harbour", "Task_SHOW.geojson")));
                    // Nothing changed: the following passes export nothing.
                    Thread.Sleep(2500);
                    // Passes run about a second apart, so 2.5 s covers at least two more of them.
                    // A third START would mean an unchanged source triggered an export.
                    Assert.Equal(2, Count(output, "Harbour: START"));

                    // Closing standard input is the stop signal. Exit code 0 and a LastUpdated
                    // entry in project.ini show that the shutdown saved the project.
                    server.StandardInput.Close();
                    Assert.True(server.WaitForExit(30000), log());
                    Assert.Equal(0, server.ExitCode);
                    Assert.Contains("\"LastUpdated\"", File.ReadAllText(Path.Combine(_Dir, "work", "Projects", "Harbour", "project.ini")));
                }
                finally
                {
                    // Kills the server when an assertion failed before it stopped, so no process
                    // outlives the test.
                    if (!server.HasExited) server.Kill();
                }
            }
        }

        [Fact]
        public void Server_StopsAtTheEndOfInput_WhileTheFrontendRefusesThePassword()
        {
            var settingsPath = Path.Combine(_Dir, "settings.json");
            var settings = JObject.Parse(File.ReadAllText(settingsPath));
            settings["VesselPort"] = FreePort();
            settings["WebUserPort"] = FreePort();
            WriteZippedDtm(Path.Combine(_Dir, "source", "Harbour", "East.zip"), i => -20, (X0 + 256, Y0));
            var output = new StringBuilder();
            // The stub frontend accepts user ship with password secret. The second word of its
            // first output line is its port.
            using (var frontend = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{MapServerExportTests.Repository("stubs/FrontendUpload/upload.py")}\" --root \"{Path.Combine(_Dir, "frontend")}\" --user ship --password secret")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                settings["FrontendUploadUrl"] = $"http://127.0.0.1:{frontend.StandardOutput.ReadLine().Split(' ')[1]}/upload.php";
                settings["FrontendUser"] = "ship";
                // The wrong password makes uploads fail, and the test checks that closing input
                // still stops the server with exit code 0.
                settings["FrontendPassword"] = "wrong";
                File.WriteAllText(settingsPath, settings.ToString());
                using (var server = StartServer(settingsPath, output))
                {
                    try
                    {
                        Func<string> log = () => { lock (output) return output.ToString(); };
                        // Waits until the output shows a flush and a disconnect from the web
                        // server, so the stop request arrives after both.
                        WaitFor(() => Count(output, "Flushing the") > 0 && Count(output, "web server disconnected") > 0, 60, log);
                        server.StandardInput.Close();
                        Assert.True(server.WaitForExit(15000), log());
                        Assert.Equal(0, server.ExitCode);
                        server.WaitForExit(); // waits for the redirected output to be read to its end
                        // Exactly one Stopped line shows that the shutdown ran once.
                        Assert.Equal(1, Count(output, "MapServer: Stopped"));
                    }
                    finally
                    {
                        if (!server.HasExited) server.Kill();
                        frontend.Kill();
                    }
                }
            }
        }

        [Fact]
        public void WrongSettingsPath_GivesClearError()
        {
            var output = new StringBuilder();
            using (var server = StartServer(Path.Combine(_Dir, "missing.json"), output))
            {
                // Without a settings file the server ends by itself, with exit code 1 and no input
                // closed.
                Assert.True(server.WaitForExit(30000));
                Assert.Equal(1, server.ExitCode);
                server.WaitForExit(); // waits for the redirected output to be read to its end
                lock (output) Assert.Contains("Cannot read the settings file", output.ToString());
            }
        }

        /// <summary>
        /// Builds in-process what the server would load. It makes a view model with the map
        /// directory in the test copy and loads the Harbour project from work/Projects, with its
        /// source and web directories pointed into _Dir. It then loads the BOAT1 vessel from
        /// work/Vessels and adds both to the view model's lists.
        /// </summary>
        private (MapServerViewModel, MapProject, Vessel) LoadSample()
        {
            var vm = new MapServerViewModel { MapDirectory = Path.Combine(_Dir, "map"), PyPyDirectory = "" };
            var project = MapProject.Load(vm, Path.Combine(_Dir, "work", "Projects", "Harbour"), "Harbour");
            project.SourceDirectory = Path.Combine(_Dir, "source", "Harbour");
            project.WebDirectory = Path.Combine(_Dir, "web", "Harbour");
            Directory.CreateDirectory(project.WebDirectory);
            vm.Projects.Add(project);
            var vessel = Vessel.Load(vm, Path.Combine(_Dir, "work", "Vessels", "BOAT1"), "BOAT1");
            vm.Vessels.Add(vessel);
            return (vm, project, vessel);
        }

        [Fact]
        public void VesselLines_UpdateVessel_AndReachBroadcastQueueWithCollectedLines()
        {
            var (vm, _, _) = LoadSample();
            var server = new VesselServer { VM = vm };
            var connection = new VesselConnection();
            server.OnLineReceived(connection, Nmea("BOAT1", "GPGGA,120000.00,5926.4000,N,02445.0000,E,1,08,1.0,5.0,M,0.0,M,,"));
            server.OnLineReceived(connection, Nmea("BOAT1", "GPVTG,45.0,T,,M,5.5,N,10.2,K,A"));
            server.OnLineReceived(connection, Nmea("BOAT1", "GPHDT,123.4,T"));
            // A line that is not NMEA: after the vessel name come a status, a latitude and a
            // longitude; the status Dredging shows up in message 3.
            server.OnLineReceived(connection, "BOAT1Dredging,59.44,24.75");
            // A group older than 0.3 s is flushed by the next message, which carries its line.
            Thread.Sleep(400);
            server.OnLineReceived(connection, Nmea("BOAT1", "GPHDT,124.0,T"));

            // The first four lines each give one broadcast in order: position, speed, heading and
            // status. The fifth message is the log line of the group collected before the pause.
            Assert.True(server.VesselsBroadcastQueue.TryReceiveAll(out var messages));
            Assert.Equal(24.75, messages[0].VesselPosition.Location.Value.X, 9);
            Assert.Equal(59.44, messages[0].VesselPosition.Location.Value.Y, 9);
            Assert.Equal(5.5, ((VesselPosition)messages[1].VesselPosition).SpeedKnots);
            Assert.Equal(123.4, messages[2].VesselPartHeading.Heading);
            Assert.Equal("Dredging", ((VesselPosition)messages[3].VesselPosition).Status);
            var line = messages[4].VesselLogLine.Line.Split(',');
            // The fields after the first are latitude, longitude, an empty field, speed 5.5, an
            // empty field, status, an empty field and heading 123.4. Values from all four earlier
            // lines were combined into this one log line.
            Assert.Equal(new[] { "59.44", "24.75", "", "5.5", "", "Dredging", "", "123.4" }, line.Skip(1));
            Assert.Equal(4, File.ReadAllLines(Directory.GetFiles(Path.Combine(_Dir, "work", "Vessels", "BOAT1", "Log")).Single()).Length);
            // A vessel that is not moving sends VTG with an empty track.
            server.OnLineReceived(connection, Nmea("BOAT1", "GPVTG,,T,,M,0.0,N,0.0,K,A"));
            // With a null filter, TryReceive takes just the next message.
            Assert.True(server.VesselsBroadcastQueue.TryReceive(null, out var stopped));
            Assert.Equal(0.0, ((VesselPosition)stopped.VesselPosition).SpeedKnots);
        }

        [Fact]
        public void VesselServer_TakesTheLastLineOfADatagramWithoutLineEnd()
        {
            var (vm, _, _) = LoadSample();
            var server = new VesselServer { VM = vm };
            int port = FreePort();
            using (var cts = new CancellationTokenSource())
            using (var udp = new UdpClient())
            {
                server.Start(port, cts.Token);
                // The datagram has no line end, so the heading can arrive only if the text left at
                // its end is taken as a line.
                var datagram = Encoding.ASCII.GetBytes("$" + Nmea("BOAT1", "GPHDT,123.4,T"));
                ToWebUser message = null;
                // Repeated until the server has bound its socket.
                WaitFor(() => udp.Send(datagram, datagram.Length, "127.0.0.1", port) > 0 && server.VesselsBroadcastQueue.TryReceive(null, out message), 20, () => "No heading");
                Assert.Equal(123.4, message.VesselPartHeading.Heading);
                cts.Cancel();
            }
        }

        [Fact]
        public void VesselTrackPoints_SkipADamagedLogFile_AndGiveSpeedInKnots()
        {
            var dir = Path.Combine(_Dir, "track");
            Directory.CreateDirectory(dir);
            // Text that is not gzip data, under a .gz name. The scan must log it and go on to the
            // next file.
            File.WriteAllText(Path.Combine(dir, "20240101.txt.gz"), "not gzip data");
            // Timestamps are in JavaScript milliseconds, 60000 ms apart; the second point is 0.001
            // degrees further north.
            File.WriteAllLines(Path.Combine(dir, "20240102.txt"), new[] { "1704153600000,59.44,24.75", "1704153660000,59.441,24.75" });
            var log = new List<string>();
            var points = VesselTrackPoint.ScanDirectory(dir, FenneMex.GeoTransform.TransformFactory.Create("UTM35V"), (tag, text) => log.Add(text)).ToList();
            Assert.Equal(2, points.Count);
            Assert.Contains(log, l => l.StartsWith("Cannot read"));
            // 0.001 degrees of latitude (about 111 m) in a minute is 3.6 knots.
            Assert.Equal(3.6, points[1].SpeedKnotsOf(points[0]), 1);
        }

        [Fact]
        public void PartialUpdate_BuildsLastDtm_AppliesNewDiff_AndProjectJobsWork()
        {
            var (vm, project, _) = LoadSample();
            // With partial update, the DTM is built from a FIRST zip and the numbered diffs after
            // it in the period folder.
            project.IsPartialUpdate = true;
            var source = project.SourceDirectory;
            var period = Path.Combine(source, "History_BOAT1", PartialUpdateScan.PARTIALZIP_DIRECTORY, "2024_01_01__00_00");
            // The full DTM has two neighbouring areas at -10 m: the west one at X0 and the east
            // one 16 cells (320 m) further on. Diff 1 covers only the west area, at -11 m.
            WriteZippedDtm(Path.Combine(period, "FIRST_BOAT1_2024_01_01__00_00.zip"), i => -10, (X0, Y0), (X0 + 16, Y0));
            WriteZippedDtm(Path.Combine(period, "1_BOAT1_2024_01_01__00_01.zip"), i => -11, (X0, Y0));
            Assert.True(project.ExportMapIfNecessary(DateTime.Now, false));
            project.LastUpdated = DateTime.Now;
            var last = Path.Combine(source, MapProject.TEMPORARY_DIRECTORY, MapProject.FILENAME_LAST_DTM);
            // Reads depths in metres from the built last DTM. The areas run from X0 * 20 to X0 *
            // 20 + 320 (west) and to + 640 (east), so +100 hits the west area and +420 the east
            // one, 100 m into the first row.
            Func<double, double> depthAt = x => { using (var d = new Document(last, DocumentMode.READONLY)) return d.GetDepthAt(new System.Windows.Point(x, Y0 * 20 + 100)); };
            Assert.Equal(-11, depthAt(X0 * 20 + 100));
            Assert.Equal(-10, depthAt(X0 * 20 + 420));
            // Holds the vessel, the period folder name and the number of the last diff applied.
            Assert.Equal("BOAT1;2024_01_01__00_00;1", project.LastPartialUpdate);

            // Diff 2 changes only the east area, so the west area keeps diff 1's -11.
            WriteZippedDtm(Path.Combine(period, "2_BOAT1_2024_01_01__00_02.zip"), i => -12, (X0 + 16, Y0));
            Assert.True(project.ExportMapIfNecessary(DateTime.Now, false));
            project.LastUpdated = DateTime.Now;
            Assert.Equal(-11, depthAt(X0 * 20 + 100));
            Assert.Equal(-12, depthAt(X0 * 20 + 420));
            // A damaged newer diff is passed over, so nothing changed.
            File.WriteAllText(Path.Combine(period, "3_BOAT1_2024_01_01__00_03.zip"), "PK incomplete");
            // The damaged zip is skipped, so no new export is needed and the call returns false.
            Assert.False(project.ExportMapIfNecessary(DateTime.Now, false));

            project.ExportDepthsGeojson(Path.Combine(_Dir, "depths.geojson"), 15);
            Assert.Contains("\"Point\"", File.ReadAllText(Path.Combine(_Dir, "depths.geojson")));

            // The vessel's CSV log: moving at about 1.8 knots (working), then stopped for a while.
            var logDirectory = Vessel.GetVesselLogDirectory(project, "BOAT1");
            Directory.CreateDirectory(logDirectory);
            var start = FenneMex.U.Time.ToJavascript(new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc));
            File.WriteAllLines(Path.Combine(logDirectory, "20240101.txt"), new[] { "TimestampJS,Latitude,Longitude" }
                .Concat(Enumerable.Range(0, 40).Select(i => FormattableString.Invariant($"{start + i * 60000},{59.44 + Math.Min(i, 20) * 0.0005},24.75"))));
            var output = Path.Combine(_Dir, "out");
            Directory.CreateDirectory(output);
            project.ExportVesselTrack("BOAT1", output);
            // The first point, logged at 08:00 UTC, is reported in local time.
            var begin = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc).ToLocalTime();
            // The first point is expected in projected metres, marked as the beginning of work.
            Assert.Contains(FormattableString.Invariant($"{begin:yyyy-MM-dd HH:mm} 372401.2 6591205.8 WORK BEGIN DEPTH"), File.ReadAllText(Path.Combine(output, "VesselTrack_BOAT1.txt")));
            project.ExportVesselTrackAsDxf("BOAT1", output, 1);
            // The DXF file name holds the vessel and the first and last day of the log, in the
            // pattern matched here.
            Assert.NotEmpty(Directory.GetFiles(output, "BOAT1__2024_01_01__2024_01_01*.dxf"));

            // With no boundary file, clearing also removes the project's DTM directory under
            // work/Projects.
            Assert.Equal("Cache cleared, no boundary file given.", project.ClearCacheAndTiles());
            Assert.False(Directory.Exists(Path.Combine(_Dir, "work", "Projects", "Harbour", "DTM")));
        }

        [Fact]
        public void TaskWorkarea_CropsTheExportedDtm()
        {
            var (_, project, _) = LoadSample();
            // The work area covers the western of two areas 5 km apart.
            File.WriteAllText(Path.Combine(project.SourceDirectory, "Task_WORKAREA.cgp"), FormattableString.Invariant(
                $"[Task]\r\nPoint(1)={X0 * 20},{Y0 * 20}\r\nPoint(2)={X0 * 20 + 320},{Y0 * 20}\r\nPoint(3)={X0 * 20 + 320},{Y0 * 20 + 320}\r\n"));
            WriteDtm(Path.Combine(project.SourceDirectory, "Depth.dtm"), i => -10, (X0, Y0), (X0 + 256, Y0));
            Assert.True(project.ExportMapIfNecessary(DateTime.Now, false));
            // Zoom-17 column directories under map/DTM. A span of at most 4 columns means tiles
            // came from the small west area only; the east area, 5 km off, would widen the span
            // far beyond that.
            var columns = Directory.GetDirectories(Path.Combine(_Dir, "map", "DTM", "17")).Select(d => int.Parse(Path.GetFileName(d))).ToList();
            Assert.InRange(columns.Max() - columns.Min(), 0, 4);
        }

        [Fact]
        public void ProjectExporter_ScansOfAnUnchangedSourceCompareEqual()
        {
            var (vm, project, _) = LoadSample();
            var source = project.SourceDirectory;
            WriteZippedDtm(Path.Combine(source, "History_BOAT1", "ZIP", "BOAT1_2024_01_01__00_00.zip"), i => -10, (X0, Y0));
            Directory.CreateDirectory(Path.Combine(source, "20240101_ortho"));
            File.WriteAllText(Path.Combine(source, "20240101_ortho", "a.tif"), "");
            // Each call scans afresh with a silent logger and an empty zip cache, so two scans can
            // differ only if the directory did.
            Func<ProjectExporter> scan = () => ProjectExporter.ScanDirectory(vm, (prefix, message) => { }, source, false, new Dictionary<string, MapProject.ZipInfo>());
            var first = scan();
            Assert.True(first.IsEqualTo(scan()));
            // A newer history zip, or a newer GeoTIFF folder, is a change.
            WriteZippedDtm(Path.Combine(source, "History_BOAT1", "ZIP", "BOAT1_2024_01_01__00_01.zip"), i => -11, (X0, Y0));
            Assert.False(first.IsEqualTo(scan()));
            first = scan();
            Directory.CreateDirectory(Path.Combine(source, "20240102_ortho"));
            File.WriteAllText(Path.Combine(source, "20240102_ortho", "a.tif"), "");
            // Moved a minute ahead, so the new folder is later than anything the first scan saw.
            Directory.SetLastWriteTime(Path.Combine(source, "20240102_ortho"), DateTime.Now.AddMinutes(1));
            Assert.False(first.IsEqualTo(scan()));
        }

        [Fact]
        public void RockDetection_FindsRock_WritesRockFile_AndRefreshSnapsItBack()
        {
            var (_, project, _) = LoadSample();
            // Flat at -10 m with a 5 x 5 cell rock at -8 m around cell (16, 16), cells of 0.5 m.
            WriteDtm(Path.Combine(project.SourceDirectory, "Rock.dtm"), 32, 0.5, i => Math.Abs(i % 32 - 16) <= 2 && Math.Abs(i / 32 - 16) <= 2 ? -8 : -10, (0, 0));
            var settings = project.GetRockDetectionSettingsCreateIfNeeded();
            settings.GetDtmFilePathsCreateIfNeeded().Add("Rock.dtm");
            var rock = settings.DetectRocks(project.SourceDirectory).Single();
            Assert.Equal((-8.0, RockFile.USERID_AUTOMATIC), (rock.Z, rock.UserId));
            // Columns 14 to 18 span 7.0 to 9.5 m, so the rock's centre must fall in that range.
            Assert.InRange(rock.Location.X, 7, 9.5);
            new[] { rock }.Write(project.FilepathRocks);
            var read = RockFile.Read(project.FilepathRocks).Single();
            Assert.Equal(rock.ToLine(), read.ToLine());
            // The rock is moved by half a metre and its depth zeroed. RefreshRocks must find it
            // again and restore -8 from the DTM.
            read.Location = new System.Windows.Point(read.Location.X + 0.5, read.Location.Y + 0.5);
            read.Z = 0;
            settings.RefreshRocks(new List<RockFile> { read }, project.SourceDirectory);
            Assert.Equal(-8, read.Z);

            // A rock 3 m from the west edge lands in the preview's first pixel column, 4 m a pixel.
            WriteDtm(Path.Combine(project.SourceDirectory, "Edge.dtm"), 32, 0.5, i => Math.Abs(i % 32 - 6) <= 2 && Math.Abs(i / 32 - 16) <= 2 ? -8 : -10, (0, 0));
            using (var bitmap = new System.Drawing.Bitmap(4, 4))
            {
                var edge = RockDetection.DetectRocks(FenneMex.Dtm.Document.AutoLoad(Path.Combine(project.SourceDirectory, "Edge.dtm")), settings.MinimumDiameter, settings.MinimumHeight, bitmap, 8, new List<List<System.Windows.Point>>());
                Assert.Equal(-8.0, edge.Single().Z);
                // The detected rock is drawn black at its pixel.
                Assert.Equal(System.Drawing.Color.Black.ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
            }
        }
    }
}
