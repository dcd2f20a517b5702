/*
 * Runs the map server's exports and uploads against a local Python upload script started for each
 * test, whose first output line carries its port. Each test works under its own temporary
 * directory, and Frontend maps a server-side path to where an upload lands under that script's
 * root. NewServer sets up a MapServerViewModel with one enabled project whose sources a test then
 * writes; its uploader authenticates as user "ship". The uploader tests also cover chunking above
 * the server's size limit, a refused password, and requests that must still finish when the front
 * end refuses them or goes away. Dispose kills the script and removes the directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenneMex.DtmEx;
using FenneMex.GeoTransform;
using FenneMex.Internet;
using FenneMex.MapData;
using FenneMex.MapServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The map server's exports with the front-end upload script stand-in (stubs/FrontendUpload) running
    /// on 127.0.0.1, GDAL through a PyPyDirectory from stubs/PyPyDirectory/make.sh and the tippecanoe
    /// stand-in beside FenneMex.dll.
    /// </summary>
    public class MapServerExportTests : IDisposable
    {
        /// <summary>
        /// Passed to the upload script as its request size limit; the uploader must read it back
        /// from the server settings.
        /// </summary>
        const int POST_MAX_SIZE = 100000;
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "MapServerExportTests" + Guid.NewGuid().ToString("N"));
        readonly Process _Frontend;
        readonly string _Url;
        readonly ConcurrentQueue<string> _Log = new ConcurrentQueue<string>();
        string Root => Path.Combine(_Dir, "frontend");

        /// <summary>
        /// Walks up from the test binary's directory to the first ancestor that contains a "stubs"
        /// directory, and resolves the relative path from there.
        /// </summary>
        internal static string Repository(string relativePath)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, relativePath);
        }

        /// <summary>
        /// Runs a helper program without a shell, waits for it and fails the test on a non-zero
        /// exit code.
        /// </summary>
        static void Run(string program, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        public MapServerExportTests()
        {
            Directory.CreateDirectory(_Dir);
            _Frontend = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"\"{Repository("stubs/FrontendUpload/upload.py")}\" --root \"{Root}\" --user ship --password secret --post-max-size {POST_MAX_SIZE}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The script's first output line has the port as its second space-separated word.
            // Reading it also waits until the script is listening.
            _Url = $"http://127.0.0.1:{_Frontend.StandardOutput.ReadLine().Split(' ')[1]}/upload.php";
        }

        public void Dispose()
        {
            _Frontend.Kill();
            _Frontend.WaitForExit();
            Directory.Delete(_Dir, true);
        }

        string Frontend(string serverPath) => Path.Combine(Root, MapServerViewModel.ServerPathToFrontendPath(serverPath));

        /// <summary>
        /// The optional completion source is handed to the uploader, which completes it with the
        /// server settings once it has fetched them (see the upload test below).
        /// </summary>
        WebServerUploader NewUploader(string password, TaskCompletionSource<WebServerUploader.WebServerConfiguration> started = null)
            => new WebServerUploader(_Url, (prefix, message) => _Log.Enqueue($"{prefix}: {message}"), new BasicAuthenticationHeaderValue("ship", password), started);

        /// <summary>
        /// A project Harbour (UTM35V, public) whose sources are given by the caller, on a server whose
        /// uploads go to the front-end stand-in.
        /// </summary>
        MapServerViewModel NewServer(out MapProject project, out string source)
        {
            source = Path.Combine(_Dir, "source");
            Directory.CreateDirectory(source);
            var work = Path.Combine(_Dir, "work", "Projects", "Harbour");
            Directory.CreateDirectory(work);
            // The paths go into the JSON unescaped. The project's coordinate system is "UTM35V",
            // which the export test below also uses to place the quay.
            File.WriteAllText(Path.Combine(work, "project.ini"),
                $"{{\"SourceDirectory\": \"{source}\", \"WebDirectory\": \"{Path.Combine(_Dir, "web")}\", \"IsEnabled\": true, \"CoordinateSystem\": \"UTM35V\"}}");
            // All uploads made by this view model go to the upload script with the right password.
            var vm = new MapServerViewModel { MapDirectory = Path.Combine(_Dir, "map"), PyPyDirectory = Path.Combine(_Dir, "pypy"), FrontendUploader = NewUploader("secret") };
            project = MapProject.Load(vm, work, "Harbour");
            // As the start does, since the web directory takes the project's task and rock files.
            Directory.CreateDirectory(project.WebDirectory);
            vm.Projects.Add(project);
            return vm;
        }

        [Fact]
        public void ExportSendsVectorRasterAndDtmTilesToTheFrontend()
        {
            var vm = NewServer(out var project, out var source);
            using (vm.FrontendUploader)
            {
                // Builds the PyPy directory used for GDAL before the export needs it.
                Run("/bin/sh", $"\"{Repository("stubs/PyPyDirectory/make.sh")}\" \"{vm.PyPyDirectory}\"");
                // A line along a quay, a 20 m x 20 m orthophoto and 32 m x 32 m of depths, all in Tallinn's harbour.
                File.WriteAllText(Path.Combine(source, "Quay.dxf"),
                    "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nQuay\n10\n372400\n20\n6591200\n30\n0\n11\n372420\n21\n6591220\n31\n0\n0\nENDSEC\n0\nEOF\n");
                Directory.CreateDirectory(Path.Combine(source, "20240101_ortho"));
                // A 20 × 20 pixel, four-band byte GeoTIFF in EPSG:32635 whose corners span 20 m
                // each way, so each pixel is 1 m.
                Run("gdal_create", $"-of GTiff -outsize 20 20 -bands 4 -ot Byte -burn 0 -burn 128 -burn 255 -burn 255 -a_srs EPSG:32635 -a_ullr 372400 6591220 372420 6591200 \"{Path.Combine(source, "20240101_ortho", "a.tif")}\"");
                using (var dtm = new Document(Path.Combine(source, "Survey.dtm"), DocumentMode.WRITEONLY, new DocumentSettings(8, 0.5, new[] { SectionName.MUNi, SectionName.LAVd })))
                {
                    // Each of the 64 areas gets the same 64 depths, from -5.0 down to -11.3. The
                    // areas are laid out as an 8 × 8 grid by i % 8 and i / 8.
                    var depths = Enumerable.Range(0, 64).Select(i => -5.0 - i / 10.0).ToArray();
                    for (int i = 0; i < 64; i++)
                        dtm.AddEmptyArea(new System.Drawing.Point(744800 + i % 8 * 8, 13182400 + i / 8 * 8), DateTimeOffset.FromUnixTimeSeconds(1000), 0, 0)
                            .SetContent(SectionName.LAVd, depths, 0, depths.Length);
                    // Flushed before the document is disposed, so the export finds the written
                    // areas.
                    dtm.Flush();
                }

                // The export reports true, meaning it did work. Every check below then reads the
                // files the upload script stored.
                Assert.True(project.ExportMapIfNecessary(DateTime.Now, false));

                var vectorTiles = Directory.GetFiles(Frontend(Path.Combine(vm.MapDirectory, "DXF")), "*.pbf", SearchOption.AllDirectories);
                Assert.Contains(vectorTiles, t => MVT.Load(t).Layers.Any(l => l.Name == "Quay" && l.Features.Count == 1));
                // The quay's start is taken from UTM35V to longitude and latitude, then to a
                // zoom-20 pixel and tile. That tile's uploaded .pbf must exist.
                var quayStart = TileSystem.PixelToTile(TileSystem.LatLongToPixelXY(TransformFactory.Create("UTM35V").LocalToGps(new System.Windows.Point(372400, 6591200)), 20));
                Assert.Contains(Frontend(MVT.TileFilePath(Path.Combine(vm.MapDirectory, "DXF"), 20, quayStart)), vectorTiles);
                // Orthophoto tiles are expected at zoom 22.
                Assert.NotEmpty(Directory.GetFiles(Frontend(Path.Combine(vm.MapDirectory, "TIF", "22")), "*.png", SearchOption.AllDirectories));
                var dtmTiles = Directory.GetFiles(Frontend(Path.Combine(vm.MapDirectory, "DTM")), "*", SearchOption.AllDirectories);
                // The DTM export produces both PNG and vector tiles.
                Assert.Contains(dtmTiles, t => t.EndsWith(".png"));
                Assert.Contains(dtmTiles, t => t.EndsWith(".pbf"));
            }
        }

        [Fact]
        public async Task VesselLogIsAppendedOnTheFrontend()
        {
            var vm = NewServer(out var project, out _);
            using (vm.FrontendUploader)
            {
                var directory = Path.Combine(_Dir, "work", "Vessels", "BOAT1");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "vessel.ini"),
                    "{\"Prefix\": \"BOAT1\", \"ProjectName\": \"Harbour\", \"Parts\": [{\"Name\": \"Vessel\", \"HeadingSentence\": \"GPHDT\"}]}");
                // The vessel takes its project from ProjectName in vessel.ini, so its log goes
                // under that project's web directory.
                var vessel = Vessel.Load(vm, directory, "BOAT1");
                var t0 = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);
                // Lines are sent about every 10 s: the first flush at 11 s, the second at 33 s.
                vessel.Log(t0, "line1");
                vessel.Log(t0.AddSeconds(11), "line2");
                vessel.Log(t0.AddSeconds(22), "line3");
                vessel.Log(t0.AddSeconds(33), "line4");
                // Waits until the queued log uploads have been sent.
                await vm.FrontendUploader.FlushAsync();

                var lines = File.ReadAllLines(Frontend(Path.Combine(project.WebDirectory, "Vessel", "BOAT1", "Log", "20240305.txt")));
                // The first line of the stored file is not one of the logged lines, so the
                // comparison skips it. All four lines arrive in order across both flushes.
                Assert.Equal(new[] { "line1", "line2", "line3", "line4" }, lines.Skip(1));
            }
        }

        [Fact]
        public async Task UploaderSendsLargeFilesInChunksDeletesPurgesAndIsRefusedAWrongPassword()
        {
            var started = new TaskCompletionSource<WebServerUploader.WebServerConfiguration>();
            using (var uploader = NewUploader("secret", started))
            {
                await started.Task;
                // The size limit the script was started with comes back in the fetched settings.
                Assert.Equal(POST_MAX_SIZE, uploader.ServerConfiguration.post_max_size);

                // Larger than post_max_size, which the stand-in refuses in one request.
                var big = Enumerable.Range(0, 2 * POST_MAX_SIZE + 123).Select(i => (byte)(i * 7)).ToArray();
                await uploader.OverwriteFileAsync("map/DTM/7/1/2.png", new MemoryStream(big));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(Root, "map/DTM/7/1/2.png")));

                await uploader.DeleteFileAsync("map/DTM/7/1/2.png");
                Assert.False(File.Exists(Path.Combine(Root, "map/DTM/7/1/2.png")));

                Directory.CreateDirectory(Path.Combine(Root, "test"));
                File.WriteAllText(Path.Combine(Root, "test", "old.txt"), "x");
                // Removes everything under the root's "test" directory, including files the
                // uploader did not write.
                await uploader.FlushAndPurgeTestDirectoryAsync();
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Root, "test")));
            }

            var refused = new TaskCompletionSource<WebServerUploader.WebServerConfiguration>();
            using (NewUploader("wrong", refused))
            {
                await Assert.ThrowsAnyAsync<Exception>(() => refused.Task);
                // The settings request fails with HTTP 401, and the failure is logged.
                Assert.Contains(_Log, l => l.Contains("Failed to fetch server settings") && l.Contains("401"));
            }
        }

        [Fact]
        public async Task UploaderCompletesEveryRequestWhenTheFrontendFails()
        {
            // Asserts that the task finishes within the given seconds, whatever its outcome.
            async Task Ends(Task task, int seconds) => Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
            // A plain file server as the front end: GETs get the settings file, POSTs are refused (501).
            var settings = Path.Combine(_Dir, "upload.php");
            File.WriteAllText(settings, "{\"post_max_size\": 5000}");
            using (var files = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m http.server 0 --bind 127.0.0.1 --directory \"{_Dir}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            try
            {
                var started = new TaskCompletionSource<WebServerUploader.WebServerConfiguration>();
                // With -u, http.server prints its "Serving HTTP on host port N" line unbuffered,
                // and word 5 of that line is the port. Passing null sends no authentication.
                using (var uploader = new WebServerUploader($"http://127.0.0.1:{files.StandardOutput.ReadLine().Split(' ')[5]}/upload.php", (prefix, message) => _Log.Enqueue(message), null, started))
                {
                    await started.Task;
                    // Two appends to one file, the second from a stream that cannot be read.
                    var appends = Task.WhenAll(uploader.AppendFileAsync("a.txt", new MemoryStream(new byte[10])),
                        uploader.AppendFileAsync("a.txt", new FileStream(Path.Combine(_Dir, "w.txt"), FileMode.Create, FileAccess.Write)));
                    await Ends(appends, 10);
                    // WhenAll is Canceled only when no task faulted and at least one was
                    // cancelled.
                    Assert.Equal(TaskStatus.Canceled, appends.Status);

                    // Without the settings file, the settings GET fails, and the purge must fault
                    // rather than hang.
                    File.Delete(settings);
                    var purge = uploader.FlushAndPurgeTestDirectoryAsync();
                    await Ends(purge, 10);
                    Assert.Equal(TaskStatus.Faulted, purge.Status);
                    // Restored so later sessions can fetch settings again.
                    File.WriteAllText(settings, "{\"post_max_size\": 5000}");

                    // Larger than post_max_size, after a batch that the front end refuses.
                    uploader.PostAppendFileRequestText("a.txt", "x");
                    // 10000 bytes against a limit of 5000; the POSTs are refused, so the task
                    // faults.
                    var big = uploader.OverwriteFileAsync("b.txt", new MemoryStream(new byte[10000]));
                    await Ends(big, 10);
                    Assert.Equal(TaskStatus.Faulted, big.Status);

                    // The refused batch ends the session; the next session, 20 s later, takes the flush.
                    var refused = uploader.AppendFileAsync("a.txt", new MemoryStream(new byte[10]));
                    // Only its ending is required; its outcome is not checked.
                    await Ends(refused, 10);
                    var flush = uploader.FlushAsync();
                    // The 40 s limit leaves room for the next session.
                    await Ends(flush, 40);
                    Assert.Equal(TaskStatus.RanToCompletion, flush.Status);
                }
            }
            finally
            {
                files.Kill();
            }
        }

        [Fact]
        public async Task LocalUploaderFailsARequestWhenNotRunning()
        {
            // The uploader is never started.
            var uploader = new LocalFileUploader((prefix, message) => _Log.Enqueue(message));
            var request = new TaskCompletionSource<bool>();
            uploader.Upload(Path.Combine(_Dir, "a.txt"), new MemoryStream(new byte[1]), request);
            // The request must end within 5 s, and it ends faulted.
            Assert.Same(request.Task, await Task.WhenAny(request.Task, Task.Delay(5000)));
            Assert.Equal(TaskStatus.Faulted, request.Task.Status);
        }
    }
}
