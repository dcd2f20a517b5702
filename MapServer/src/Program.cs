/*
 * Main turns its single argument into settings, points the current directory at the settings
 * file's folder and hands Run one cancellation token, which either Ctrl+C or the end of standard
 * input fires. Run fills one MapServerViewModel with the projects and vessels, then starts the
 * vessel server, the web user server and ExportLoop, which all share that view model and token,
 * and waits for them. ExportLoop stores the projects and vessels after every pass, and Run's
 * finally stores them once more before it stops the uploaders and waits for the local one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenneMex.Internet;
using FenneMex.MapServer;

namespace MapServer
{
    /// <summary>
    /// Starts the map server: loads the projects and vessels of the work directory, serves the vessels
    /// on the vessel port (TCP and UDP) and the web users on the web user port, exports changed projects at an interval and stores the
    /// projects and vessels. Runs until Ctrl+C or the end of its input.
    /// </summary>
    public static class Program
    {
        public const string PROJECTS_DIRECTORY = "Projects";
        public const string VESSELS_DIRECTORY = "Vessels";

        public static int Main(string[] args)
        {
            // The exit codes are 2 for wrong usage, 1 for settings that cannot be read or a run
            // that throws, and 0 for a normal stop.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: MapServer.exe <settings.json>");
                return 2;
            }
            MapServerSettings settings;
            try
            {
                settings = MapServerSettings.Load(args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Cannot read the settings file {args[0]}: {e.Message}");
                return 1;
            }
            // This must come after Load, because a relative args[0] is resolved against the
            // starting directory. From here on, relative paths such as WorkDirectory and
            // MapDirectory resolve against the settings file's folder.
            Environment.CurrentDirectory = Path.GetDirectoryName(Path.GetFullPath(args[0]));

            var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive after Ctrl+C, so Run can leave through its
            // finally and store its state.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
            // The blocking reads run on a background thread, which does not keep the process
            // alive. A null line means standard input has ended, for example a closed pipe, and
            // that cancels the run just as Ctrl+C does.
            new Thread(() => { while (Console.In.ReadLine() != null) { } cts.Cancel(); }) { IsBackground = true }.Start();
            try
            {
                // GetResult rethrows Run's own exception rather than an AggregateException, so the
                // message printed below is the real cause.
                Run(settings, cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"The map server stopped because: {e.Message}");
                return 1;
            }
            return 0;
        }

        static async Task Run(MapServerSettings settings, CancellationToken cancellationToken)
        {
            var vm = new MapServerViewModel { MapDirectory = Path.GetFullPath(settings.MapDirectory), PyPyDirectory = settings.PyPyDirectory };
            vm.LocalUploader = new LocalFileUploader(vm.Log);
            if (!string.IsNullOrEmpty(settings.FrontendUploadUrl))
                vm.FrontendUploader = new WebServerUploader(settings.FrontendUploadUrl, vm.Log,
                    settings.FrontendUser == null ? null : new BasicAuthenticationHeaderValue(settings.FrontendUser, settings.FrontendPassword));
            // The uploader is not tied to the shutdown token. It keeps running through the final
            // Store and ends only when the finally calls Stop and then awaits this task.
            var uploaderTask = Task.Run(() => vm.LocalUploader.Run(CancellationToken.None));

            var projectsDirectory = Path.Combine(settings.WorkDirectory, PROJECTS_DIRECTORY);
            var vesselsDirectory = Path.Combine(settings.WorkDirectory, VESSELS_DIRECTORY);
            Directory.CreateDirectory(projectsDirectory);
            Directory.CreateDirectory(vesselsDirectory);
            // The folders are sorted by path because Directory.GetDirectories gives no fixed
            // order, so the projects and vessels reach the view model in the same order on every
            // start.
            foreach (var directory in Directory.GetDirectories(projectsDirectory).OrderBy(d => d))
            {
                var project = MapProject.Load(vm, Path.GetFullPath(directory), Path.GetFileName(directory));
                if (!string.IsNullOrEmpty(project.WebDirectory))
                    Directory.CreateDirectory(project.WebDirectory);
                vm.Projects.Add(project);
            }
            foreach (var directory in Directory.GetDirectories(vesselsDirectory).OrderBy(d => d))
                vm.Vessels.Add(Vessel.Load(vm, Path.GetFullPath(directory), Path.GetFileName(directory)));
            // After the projects: a vessel reads its track back from its project's logs.
            foreach (var vessel in vm.Vessels)
                vessel.StartUp();
            vm.Log("MapServer", $"{vm.Projects.Count} projects, {vm.Vessels.Count} vessels, vessel port {settings.VesselPort}");

            var vesselServer = new VesselServer { VM = vm };
            vesselServer.PropertyChanged += (s, e) =>
            {
                // Only Message and LastPosition changes are logged. A LastPosition that is null,
                // or whose Location is not a Point, is not logged. Invariant F6 formatting always
                // uses '.', so a longitude of 24.9384 is written as "24.938400".
                if (e.PropertyName == nameof(VesselServer.Message))
                    vm.Log("Vessel server", vesselServer.Message);
                else if (e.PropertyName == nameof(VesselServer.LastPosition) && vesselServer.LastPosition?.Location is System.Windows.Point p)
                    vm.Log("Vessel server", FormattableString.Invariant($"{vesselServer.LastPosition.Name} at longitude {p.X:F6} latitude {p.Y:F6}"));
            };
            var serverTask = vesselServer.Start(settings.VesselPort, cancellationToken);
            var webUserServer = new WebUserServer { VM = vm, VesselServer = vesselServer, WebUsersDirectory = Path.GetFullPath(Path.Combine(settings.WorkDirectory, WebUserServer.WEBUSERS_DIRECTORY)) };
            var webUserTask = webUserServer.Start(settings.WebUserPort, cancellationToken);
            // Task.Run keeps the first export pass, whose exports run synchronously, from running
            // inside Run before the servers are awaited.
            var exportTask = Task.Run(() => ExportLoop(vm, TimeSpan.FromSeconds(settings.ExportIntervalSeconds), cancellationToken));
            // WhenAll ends only after all three tasks have ended. On cancellation the Delay throws
            // OperationCanceledException, which the empty catch takes. Any other exception goes
            // through the finally and on to Main.
            try
            {
                // An export blocked on a front end that refuses the uploads is not waited for past cancellation.
                await Task.WhenAll(serverTask, Task.WhenAny(exportTask, Task.Delay(Timeout.Infinite, cancellationToken)).Unwrap(), webUserTask);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The finally runs after a failure as well, so the projects and vessels are stored
                // again before the uploaders are stopped.
                Store(vm);
                vm.LocalUploader.Stop();
                vm.FrontendUploader?.Dispose();
                // This is awaited last, after Stop, so Run returns only when the local uploader's
                // loop has finished.
                await uploaderTask;
                vm.Log("MapServer", "Stopped");
            }
        }

        /// <summary>
        /// Exports each enabled project whose sources changed, then stores the projects and vessels.
        /// A project's failed export is logged and tried again at the next pass.
        /// </summary>
        static async Task ExportLoop(MapServerViewModel vm, TimeSpan interval, CancellationToken cancellationToken)
        {
            // The token is checked only between passes, so a pass that has begun runs to its end.
            // Cancellation during the wait below makes Task.Delay throw
            // OperationCanceledException, and the loop ends as a cancelled task.
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (var project in vm.Projects.Where(p => p.IsEnabled))
                {
                    // The time is taken for each project separately, so LastUpdated is the moment
                    // that project's check began.
                    var now = DateTime.Now;
                    try
                    {
                        // When this returns false, LastUpdated and Message keep their old values.
                        if (project.ExportMapIfNecessary(now, false))
                        {
                            project.LastUpdated = now;
                            project.Message = "OK";
                        }
                    }
                    catch (Exception e)
                    {
                        // The error text stays in Message until a later successful export sets it
                        // to "OK".
                        project.Message = e.Message;
                        vm.LogException(project.Name, "Export failed:", e);
                    }
                }
                // Storing happens after every pass, even when no project was exported.
                Store(vm);
                await Task.Delay(interval, cancellationToken);
            }
        }

        /// <summary>
        /// Projects are stored before vessels. An exception from one Store call skips every Store
        /// after it.
        /// </summary>
        static void Store(MapServerViewModel vm)
        {
            foreach (var project in vm.Projects)
                project.Store();
            foreach (var vessel in vm.Vessels)
                vessel.Store();
        }
    }
}
