/*
 * Keeps one map project's settings as opt-in JSON in project.ini and turns its source files into
 * web map tiles. ExportMapIfNecessary scans the source directory through ProjectExporter and
 * compares the scan with LastUpdated and with the previous scan in LastExporter. It then runs only
 * the steps needed: ToVectorMap for DXF, ToMap for DTM depth data, TasksToMap for task outlines
 * and GeoTiffToMap for imagery. Each tile goes to the work directory and also to the map directory
 * or the frontend uploader; per-zoom TileTrackerForDelete objects remove tiles a run did not
 * rewrite. Load must run first, since it sets the server and the work directory.
 */
using Google.Protobuf;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using netDxf;
using netDxf.Entities;
using Newtonsoft.Json;
using SharpCompress.Archives;
using FenneMex.Dtm;
using FenneMex.GeoTransform;
using FenneMex.Internet;
using FenneMex.Json;
using FenneMex.MapData;
using FenneMex.Ui;
using FenneMex.U;
using FenneMex.WinApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static System.FormattableString;
using Point = System.Windows.Point;

namespace FenneMex.MapServer
{
	[JsonObject(MemberSerialization.OptIn)]
	public class MapProject : PropertyChangedNotifier
	{
		/// <summary>
		/// Pairs a scanned file's info with a flag. ZipCache stores these and is handed to every
		/// ProjectExporter.ScanDirectory call of this project, so whatever the scan caches in it
		/// survives from one scan to the next while the object lives. It is never written to
		/// project.ini.
		/// </summary>
		public struct ZipInfo
		{
			public U.FileInfo Info;
			public bool IsOk;

			public static ZipInfo Create (U.FileInfo info, bool isOk)
			{
				return new ZipInfo {
					Info = info,
					IsOk = isOk,
				};
			}
		}

		/// <summary>
		/// Set only by Load and not serialized. MyMapDirectory, CopyXyzTilesOver, ToMap and
		/// GeoTiffToMap read it without a null check, so an export needs a project created through
		/// Load; the logging helpers tolerate null.
		/// </summary>
		MapServerViewModel Server;
		private const string LOG_DTMEXPORT = "DtmExport";
		private const string LOG_VESSELTRACK = "VesselTrack";

		/// <summary>
		/// Both the raster colour tiles and the depth vector tiles go under this same "DTM" tree of
		/// zoom/x/y files. They differ only by extension (.png against .pbf), which is why every
		/// TileTrackerForDelete is given the extension it may delete.
		/// </summary>
		private const string COLORMAP_DIRECTORY = "DTM";
		private const string DEPTHMAP_DIRECTORY = "DTM";
		private const string INDEX_JSON_FILENAME = "index.json";
		private const string BASE_VECTORMAP_DIRECTORY = "DXF";
		private const string BASE_GEOTIFF_DIRECTORY = "TIF";
		private const string FILE_EXTENSION_VECTORTILE = ".pbf";
		private const string FILE_EXTENSION_GEOJSON = ".geojson";
		internal const string FILENAME_TASK_SHOW = "Task_SHOW.geojson";
		private const string FILENAME_TASK_ALL = "Task_ALL.geojson";
		private const string FILENAME_ROCKS = "Rocks.txt";
		internal const string FILENAME_HISTORY = "History.txt";
		public const string DIRECTORYPREFIX_HISTORY = "History_";
		internal const string FILENAME_TASKS = "Tasks.txt";
		/// <summary>
		/// Highest zoom produced. It is passed to tippecanoe as -z, is the first zoom tried in the
		/// ToMap raster loop, bounds the stale finer-tile cleanup (which reaches one level beyond
		/// it) and is the starting zoom in ClearCacheAndTiles.
		/// </summary>
		private const int MAX_LEVEL_OF_DETAIL = 20;
		public const string TEMPORARY_DIRECTORY = "Temp";
		public const string FILENAME_LAST_DTM = "Last.dtm";

		/// <summary>
		/// Not serialized; it lives only in memory for the lifetime of this project object.
		/// </summary>
		internal Dictionary<string, ZipInfo> ZipCache = new Dictionary<string, ZipInfo>();

		private string _Name;
		private string _SourceDirectory;
		private string _WebDirectory;
		private bool _IsEnabled;
		private bool _Is3d;
		private bool _IsPartialUpdate;
		private string _CoordinateSystem;
		private bool _IsDxfProcessingDisabled;
		private bool _IsPrivate;
		private string _WebUsername;
		private string _WebPassword;
		private GeotagIndexFile.ProjectIndex _GeotagIndex;
		private DateTime? _LastUpdated;
		private string _LastPartialUpdate;
		private int _ExportCount;
		private string _Message;
		private double? _ExportProgress;
		private RockDetection _RockDetectionSettings;
		private string _ClearTilesCacheBoundaryFile;
		private int _ClearTilesCacheMinimumZoom;

		/// <summary>
		/// Serialized, but Load replaces it with the project name it is given, so the stored value
		/// never survives a load.
		/// </summary>
		[DefaultValue("")]
		[JsonProperty]
		public string Name {
			get { return _Name; }
			set { SetPropertyAndNotifyIfNeeded (ref _Name, value); }
		}

		[JsonProperty]
		public string SourceDirectory {
			get { return _SourceDirectory; }
			set { SetPropertyAndNotifyIfNeeded (ref _SourceDirectory, value); }
		}

		/// <summary>
		/// Holds Task_SHOW.geojson, Task_ALL.geojson and Rocks.txt. For private projects it is also
		/// the root where tiles are written, through MyMapDirectory.
		/// </summary>
		[JsonProperty]
		public string WebDirectory {
			get { return _WebDirectory; }
			set { SetPropertyAndNotifyIfNeeded (ref _WebDirectory, value); }
		}

		[DefaultValue (false)]
		[JsonProperty]
		public bool IsEnabled {
			get { return _IsEnabled; }
			set { SetPropertyAndNotifyIfNeeded (ref _IsEnabled, value); }
		}

		[DefaultValue (false)]
		[JsonProperty]
		public bool Is3d {
			get { return _Is3d; }
			set { SetPropertyAndNotifyIfNeeded (ref _Is3d, value); }
		}

		/// <summary>
		/// Chooses how ExportMapIfNecessary detects DTM changes (partial-zip index text against
		/// whole ZIP files). It also decides whether ToMap records the partial index in
		/// LastPartialUpdate at the end of an export.
		/// </summary>
		[DefaultValue (false)]
		[JsonProperty]
		public bool IsPartialUpdate {
			get { return _IsPartialUpdate; }
			set { SetPropertyAndNotifyIfNeeded (ref _IsPartialUpdate, value); }
		}

		[DefaultValue ("")]
		[JsonProperty]
		public string CoordinateSystem {
			get { return _CoordinateSystem; }
			set { SetPropertyAndNotifyIfNeeded (ref _CoordinateSystem, value); }
		}

		[DefaultValue (false)]
		[JsonProperty]
		public bool IsDxfProcessingDisabled {
			get { return _IsDxfProcessingDisabled; }
			set { SetPropertyAndNotifyIfNeeded (ref _IsDxfProcessingDisabled, value); }
		}

		/// <summary>
		/// When true, tiles go into this project's WebDirectory instead of the server's shared map
		/// directory.
		/// </summary>
		[DefaultValue (false)]
		[JsonProperty]
		public bool IsPrivate {
			get { return _IsPrivate; }
			set { SetPropertyAndNotifyIfNeeded (ref _IsPrivate, value); }
		}

		[DefaultValue ("")]
		[JsonProperty]
		public string WebUsername {
			get { return _WebUsername; }
			set { SetPropertyAndNotifyIfNeeded (ref _WebUsername, value); }
		}
			
		[DefaultValue ("")]
		[JsonProperty]
		public string WebPassword {
			get { return _WebPassword; }
			set { SetPropertyAndNotifyIfNeeded (ref _WebPassword, value); }
		}

		/// <summary>
		/// Not serialized. The first read with an empty backing field loads the index for this
		/// project and raises a change notification; assigning null makes the next read load it
		/// again.
		/// </summary>
		public GeotagIndexFile.ProjectIndex GeotagIndex {
			get {
				if (_GeotagIndex == null) {
					SetPropertyAndNotifyIfNeeded (ref _GeotagIndex, GeotagIndexFile.ProjectIndex.LoadDirectory (this));
				}
				return _GeotagIndex;
			}
			set { SetPropertyAndNotifyIfNeeded (ref _GeotagIndex, value); }
		}

		[JsonProperty]
		public DateTime? LastUpdated {
			get { return _LastUpdated; }
			set { SetPropertyAndNotifyIfNeeded (ref _LastUpdated, value); }
		}

		/// <summary>
		/// Text form of the PartialUpdateScan index as it stood after the last DTM export. ToMap
		/// parses it to learn which partial files are already in Last.dtm and then overwrites it.
		/// It is set to an empty string whenever partial update is off.
		/// </summary>
		[JsonProperty]
		public string LastPartialUpdate {
			get { return _LastPartialUpdate; }
			set { SetPropertyAndNotifyIfNeeded (ref _LastPartialUpdate, value); }
		}

		[JsonProperty]
		public int ExportCount {
			get { return _ExportCount; }
			set { SetPropertyAndNotifyIfNeeded (ref _ExportCount, value); }
		}

		[JsonProperty]
		public string Message {
			get { return _Message; }
			set { SetPropertyAndNotifyIfNeeded (ref _Message, value); }
		}

		/// <summary>
		/// Not serialized, unlike most settings around it, so progress starts empty after every
		/// load.
		/// </summary>
		public double? ExportProgress {
			get { return _ExportProgress; }
			set { SetPropertyAndNotifyIfNeeded (ref _ExportProgress, value); }
		}

		[JsonProperty]
		[Json.JsonDefaultValue("{}", typeof(RockDetection), null)]
		public RockDetection RockDetectionSettings {
			get { return _RockDetectionSettings; }
			set { SetPropertyAndNotifyIfNeeded (ref _RockDetectionSettings, value); }
		}

		[JsonProperty]
		[DefaultValue ("")]
		public string ClearTilesCacheBoundaryFile {
			get { return _ClearTilesCacheBoundaryFile; }
			set { SetPropertyAndNotifyIfNeeded (ref _ClearTilesCacheBoundaryFile, value); }
		}

		[JsonProperty]
		[DefaultValue (15)]
		public int ClearTilesCacheMinimumZoom {
			get { return _ClearTilesCacheMinimumZoom; }
			set { SetPropertyAndNotifyIfNeeded (ref _ClearTilesCacheMinimumZoom, value); }
		}

		/// <summary>
		/// Returns the stored settings, or creates a default instance and assigns it through the
		/// property. The change is then notified, and later reads get the same object.
		/// </summary>
		public RockDetection GetRockDetectionSettingsCreateIfNeeded ()
		{
			RockDetection settings = RockDetectionSettings;
			if (settings == null) {
				settings = Json.U.CreateWithDefaults <RockDetection> ();
				RockDetectionSettings = settings;
			}
			return settings;
		}

		private bool _IsQueued;

		public bool IsQueued {
			get { return _IsQueued; }
			set { SetPropertyAndNotifyIfNeeded (ref _IsQueued, value); }
		}

		public string FilepathRocks {
			get { return Path.Combine (WebDirectory, FILENAME_ROCKS); }
		}

		private GeoTransform.ITransform _CoordinateTransform;
		private string _CoordinateTransformSystem;

		/// <summary>
		/// Caches one transform per CoordinateSystem string: the stored system text is compared on
		/// each read, and a changed string makes a new transform. The export methods call
		/// TransformFactory.Create themselves; within this class only ClearCacheAndTiles reads this
		/// cached one.
		/// </summary>
		public GeoTransform.ITransform CoordinateTransform {
			get {
				if (_CoordinateTransform != null && _CoordinateTransformSystem == CoordinateSystem) {
					return _CoordinateTransform;
				}

				_CoordinateTransformSystem = CoordinateSystem;
				_CoordinateTransform = TransformFactory.Create (_CoordinateTransformSystem);
				return _CoordinateTransform;
			}
		}

		const string PROJECT_FILENAME = "project.ini";

		/// <summary>
		/// Set by Load. Holds project.ini plus a second copy of every tile written; ToMap compares
		/// new PNGs against these copies to skip unchanged ones, and DeleteFromDisk removes the
		/// whole tree.
		/// </summary>
		internal string MyWorkDirectory { get; set; }

		/// <summary>
		/// Private projects write into their own WebDirectory, others into the server's shared map
		/// directory.
		/// </summary>
		internal string MyMapDirectory {
			get {
				return IsPrivate ? WebDirectory : Server.MapDirectory;
			}
		}

		/// <summary>
		/// Scan result of the last export that finished without an exception. It is kept only in
		/// memory, so it is null after Load until the first successful export; ExportMapIfNecessary
		/// then relies on timestamps and LastPartialUpdate alone.
		/// </summary>
		internal ProjectExporter LastExporter { get; set; }

		public MapProject ()
		{
		}

		internal void LogServerOnly (string prefix, string message)
		{
			Server?.Log (prefix, message);
		}

		/// <summary>
		/// Unlike LogServerOnly, also posts the message as a RUNNING project activity, so each step
		/// also shows up in the project's activity.
		/// </summary>
		internal void Log (string prefix, string message)
		{
			Server?.Log (prefix, message);
			Server?.LogProjectActivity (this, message, ProjectState.RUNNING);
		}

		/// <summary>
		/// Hands the Log method itself to ExceptionLogger as the sink, so exception reports also
		/// become project activity.
		/// </summary>
		internal void LogException (string prefix, string message, Exception exception)
		{
			ExceptionLogger.Log (Log, prefix, message, exception);
		}

		/// <summary>
		/// Counters shared across the zoom loop of CopyXyzTilesOver and read by its caller for the
		/// final summary line.
		/// </summary>
		private class CopyStats
		{
			public Int32 Tiles;
			public Int64 Bytes;
		}

		/// <summary>
		/// Returns "MISSING" when there is no document or when the depth at that point is NaN.
		/// Otherwise it returns the depth with two decimals in invariant culture, so 3.456 becomes
		/// "3.46" whatever the machine's locale.
		/// </summary>
		internal static String DepthTextAt (DtmEx.Document doc, Point location)
		{
			String defaultResult = "MISSING";
			if (doc == null) {
				return defaultResult;
			}
			double z = doc.GetDepthAt (location);
			if (Double.IsNaN (z)) {
				return defaultResult;
			}
			return InvariantCultureUtils.FloatToString (z, "F2");
		}

		/// <summary>
		/// Rewinds first because CopyTo starts at the current position, which after writing is the
		/// end. FileMode.Create truncates any older, longer file.
		/// </summary>
		private static void CopyToFileFromBeginning (MemoryStream ms, String filepath)
		{
			ms.Seek (0, SeekOrigin.Begin);
			using (var file = File.Open (filepath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				ms.CopyTo (file);
			}
		}

		/// <summary>
		/// CreateDirectory does nothing when the folder already exists, so this can run once per
		/// tile.
		/// </summary>
		private static void CopyFileCreateDirectoryIfNeeded (String src, String dst)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (dst));
			Utils.CopyFile (src, dst);
		}

		/// <summary>
		/// Trimming the trailing separator matters: GetFileName of a path ending in a separator
		/// returns an empty string, while a path ending in "tiles\15\" trimmed gives "15".
		/// </summary>
		private static String GetPathLastComponent (String path)
		{
			return Path.GetFileName (path.TrimEnd (Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Walks a zoom/x/y.ext tree produced by an external tiler, where every directory and file
		/// name must parse as an integer. Each tile goes to the same relative path under baseDir in
		/// the map directory (or to the frontend uploader) and under the work directory. One
		/// tracker per zoom records the tiles written and then deletes those it was not told about.
		/// A failure anywhere in a zoom, such as a name that does not parse, logs the whole
		/// exception chain and moves on; tiles already copied stay, but that zoom's deletion is
		/// skipped.
		/// </summary>
		private void CopyXyzTilesOver (ProjectExporter exporter, ITransform coordinateSystem, String tiles_dir, String baseDir, String tileExtension,
			String logPrefix, CopyStats stats)
		{
			WebMercator geotransform_webmercator = WebMercator.Instance;
			// Composes project local coordinates to GPS to Web Mercator metres; this is the
			// coordinate function each per-zoom tile tracker is given.
			Func<Point, Point> local_to_webmercator = (Point pt) =>
			 	geotransform_webmercator.GpsToLocal (coordinateSystem.LocalToGps (pt));
			String myMapDirectory = MyMapDirectory;

			IEnumerable<String> tileDirectories = Directory.EnumerateDirectories (tiles_dir);
			String destinationDir = Path.Combine (myMapDirectory, baseDir);
			String localDestinationDir = Path.Combine (MyWorkDirectory, baseDir);
			WebServerUploader uploader = Server.FrontendUploader;

			foreach (String directory_of_a_zoom_level in tileDirectories) {
				String zoom_string = GetPathLastComponent (directory_of_a_zoom_level);
				try {
					Int32 zoomLevel = InvariantCultureUtils.ParseInt (zoom_string);
					TileTrackerForDelete tile_tracker = new TileTrackerForDelete (exporter.DeleteAreaFileListLoaded, destinationDir, zoomLevel, tileExtension, local_to_webmercator);
					foreach (String directory_of_x_coordinate in Directory.EnumerateDirectories (directory_of_a_zoom_level)) {
						String x_string = GetPathLastComponent (directory_of_x_coordinate);
						Int32 x_coordinate = InvariantCultureUtils.ParseInt (x_string);
						foreach (String source in Directory.EnumerateFiles (directory_of_x_coordinate, $"*{tileExtension}")) {
							String y = Path.GetFileNameWithoutExtension (source);
							Int32 y_coordinate = InvariantCultureUtils.ParseInt (y);

							stats.Tiles++;
							Server?.LogProjectActivity (this, $"Copy tile {stats.Tiles}", ProjectState.RUNNING);
							tile_tracker.FileWritten (new System.Drawing.Point (x_coordinate, y_coordinate));

							String diffPath = Path.Combine (zoom_string, x_string, y + tileExtension);
							String dest = Path.Combine (destinationDir, diffPath);
							// Without an uploader the tile is copied on disk. With one, its bytes
							// are read whole and queued as an overwrite request at the frontend
							// path, and the queue is flushed only after all zooms are done.
							if (uploader == null) {
								CopyFileCreateDirectoryIfNeeded (source, dest);
							} else {
								Byte[] bytes = File.ReadAllBytes (source);
								String frontendPath = MapServerViewModel.ServerPathToFrontendPath (dest);
								uploader.PostOverwriteFileRequest (frontendPath, new MemoryStream (bytes));
							}

							// The work-directory copy is made in both cases, so the work directory
							// holds every tile that was copied or uploaded.
							String dstl = Path.Combine (localDestinationDir, diffPath);
							CopyFileCreateDirectoryIfNeeded (source, dstl);

							System.IO.FileInfo info = new System.IO.FileInfo (source);
							stats.Bytes += info.Length;
						}
					}

					Int32 tiles_deleted = tile_tracker.DeleteNotWrittenTiles ();
					if (tiles_deleted > 0) {
						Log (logPrefix, $"Zoom {zoomLevel} Deleted {tiles_deleted} tiles.");
					}
				} catch (Exception e) {
					for (Exception ex = e; ex != null; ex = ex.InnerException) {
						Log (logPrefix, $"Cannot copy directory {directory_of_a_zoom_level} because: {ex.Message}");
					}
				}
			}

			// Waiting synchronously makes all queued uploads finish before the method returns and
			// the caller logs its totals.
			if (uploader != null) {
				Log (logPrefix, "Flushing the file upload queue");
				uploader.FlushAsync ().GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Converts each DXF, with its optional layer colour file, to a GeoJSON file in a fresh
		/// temporary directory. It then runs tippecanoe.exe from the assembly's folder over all of
		/// them and copies the resulting vector tiles into the DXF tree through CopyXyzTilesOver. A
		/// DXF that fails to load or convert is logged and left out. The temporary directory is
		/// removed in the finally block, whether the method returns early, finishes or throws.
		/// </summary>
		public void ToVectorMap (ProjectExporter exporter, String timestampText)
		{
			DateTime start = DateTime.Now;

			ITransform cs = TransformFactory.Create (CoordinateSystem);
			CopyStats stats = new CopyStats ();

			String tempdir = CreateTemporaryDirectory (Name, start);
			try {
				List<Dxf.Layer> layers = null;
				List<String> geojson_filepaths = new List<String> ();

				TaskFile taskWorkarea = null;
				if (exporter.TaskWorkarea != null) {
					taskWorkarea = TaskFile.LoadFromFile (exporter.TaskWorkarea.FullPath);
				}
				foreach ((U.FileInfo fullpath_dxf, U.FileInfo fullpath_layerlinecolor) in exporter.DxfFiles) {
					String name = Path.GetFileName (fullpath_dxf.FullPath);
					try {
						netDxf.DxfDocument dxf = netDxf.DxfDocument.Load (fullpath_dxf.FullPath);

						if (fullpath_layerlinecolor != null) {
							layers = new List<Dxf.Layer> ();
							Dxf.Layer.LoadFile (layers, fullpath_layerlinecolor.FullPath);
						}

						// All GeoJSON paths are later joined by spaces into one tippecanoe command
						// line, so file names are shell-escaped and backslashes become forward
						// slashes.
						String geojson_filename = PosixPath.EscapeFilenameForShell (Path.ChangeExtension (name, FILE_EXTENSION_GEOJSON));
						String geojson_filepath = Path.Combine (tempdir, geojson_filename);
						Dxf.Converter.ToGeoJson (dxf, fullpath_dxf.FullPath, Name, layers, cs.LocalToGps, geojson_filepath);
						geojson_filepaths.Add (geojson_filepath.Replace ('\\', '/'));
						Log (BASE_VECTORMAP_DIRECTORY, $"Loaded {name}");
					} catch (Exception e) {
						Log (name, $"Cannot load because: {e.Message}");
					}
				}

				// Returning here still runs the finally block, but the summary line at the end is
				// not logged.
				if (geojson_filepaths.Count == 0) {
					Log ("ToVectorMap", "No vector data, nothing will be output.\n");
					return;
				}

				Server?.LogProjectActivity (this, "Converting DXF-s to vector tiles", ProjectState.RUNNING);
				// CodeBase is a URI, so it is turned into a local path before taking its
				// directory; tippecanoe.exe has to sit next to this assembly.
				String argv0 = Path.Combine (Path.GetDirectoryName (new Uri (typeof (MapProject).Assembly.CodeBase).LocalPath), "tippecanoe.exe");
				String tiles_dir = Path.Combine (tempdir, "tiles");
				String geojson_filepaths_joined = String.Join (" ", geojson_filepaths);
				// With a task work area, the clip box passes the GPS forms of the area's TopLeft
				// corner and then its BottomRight corner. Invariant keeps dots as decimal
				// separators on any locale.
				String clip_clause = "";
				if (taskWorkarea != null) {
					Rect bounds = taskWorkarea.Bounds;
					Point br = cs.LocalToGps (bounds.BottomRight);
					Point tl = cs.LocalToGps (bounds.TopLeft);
					clip_clause = Invariant ($"--clip-bounding-box={tl.X},{tl.Y},{br.X},{br.Y}");
				}
				// -e writes tiles as a zoom/x/y directory tree under tiles_dir, which is the
				// layout CopyXyzTilesOver expects. --no-tile-compression leaves the .pbf files
				// uncompressed. The method waits for the process to exit before copying.
				String argv = $"-e {tiles_dir.Replace('\\', '/')} {clip_clause} --coalesce-smallest-as-needed --detect-shared-borders --extend-zooms-if-still-dropping --no-tile-compression -z{MAX_LEVEL_OF_DETAIL}  {geojson_filepaths_joined}";
				using (Process process = Process.Start (argv0, argv)) {
					process.WaitForExit ();
				}

				CopyXyzTilesOver (exporter, cs, tiles_dir, BASE_VECTORMAP_DIRECTORY, FILE_EXTENSION_VECTORTILE, nameof (ToVectorMap), stats);
			} finally {
				Directory.Delete (tempdir, true);
			}
			DateTime end = DateTime.Now;
			TimeSpan duration = end.Subtract (start);
			Log (nameof (ToVectorMap), Invariant ($"Exported vector map in {stats.Tiles} tiles, total {stats.Bytes} bytes in {duration.TotalSeconds} seconds."));
		}

		/// <summary>
		/// Truncates toward zero and then clamps to 0..255: 300.7 gives 255, 127.9 gives 127, and
		/// -4.2 gives -4 and then 0.
		/// </summary>
		private static int ClipColorComponent (Double x)
		{
			int i = (Int32)x;
			if (i < 0) {
				return 0;
			}
			if (i > 255) {
				return 255;
			}
			return i;
		}

		/// <summary>
		/// A tile that is not OK deletes any earlier file at that path instead of leaving old
		/// content behind. The write shares read, write and delete with other handles and uses a
		/// 128 KiB buffer.
		/// </summary>
		private void WriteFileIfOkDeleteOtherwise (String filepath, Byte[] bytes, Boolean isOk)
		{
			if (isOk) {
				using (var fs = FileUtils.NewFileStream (filepath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 17,
					FileOptions.SequentialScan)) {
					fs.Write (bytes, 0, bytes.Length);
				}
			} else {
				if (File.Exists (filepath)) {
					File.Delete (filepath);
				}
			}
		}

		private static Point AddOffset (Point src, double xOffset, double yOffset)
		{
			return new Point (src.X + xOffset, src.Y + yOffset);
		}

		/// <summary>
		/// Matrices that overlap and share a grid size; Bounds is the union of their bounds.
		/// Rendering searches each group's list from the end, so a matrix added later wins where
		/// matrices overlap.
		/// </summary>
		private class DtmGroup
		{
			public Rect Bounds = Rect.Empty;
			public List<(String, Matrix)> Matrices = new List<(String, Matrix)> ();
		}

		/// <summary>
		/// Crops the document to the task work area when one is given and non-empty, splits it into
		/// disconnected areas and makes a Matrix from each non-empty one. Each matrix joins the
		/// first existing group whose bounds intersect it and whose first matrix has a matching
		/// grid size; otherwise it starts a new group. The grouping therefore depends on the order
		/// in which documents are added.
		/// </summary>
		private void AddDtmAsDisconnectedAreas (List<DtmGroup> groups, String entryName, Document doc, Rect? cropArea)
		{
			if (cropArea != null) {
				if (!cropArea.Value.IsEmpty) {
					doc = doc.Crop (cropArea.Value);
				}
			}
			if (doc.Areas.Count == 0) {
				Log (DEPTHMAP_DIRECTORY, $"Skipped empty file {entryName}");
			}

			List<Document> documents = doc.GetDisconnectedAreas ();
			int document_index = 0;
			foreach (Document each in documents) {
				document_index++;
				Matrix m = new Matrix (each);
				if (m.IndexBounds.IsEmpty) {
					Log (DEPTHMAP_DIRECTORY, $"Skipped empty file {entryName} part {document_index} of {documents.Count}");
					continue;
				}

				DtmGroup targetGroup = null;
				foreach (var group in groups) {
					var first_matrix = group.Matrices.FirstOrDefault().Item2;
					// The tolerance is relative: |a - b| must be under 0.0001 × (a + b). Grids of
					// 0.5 and 0.50004 match (0.00004 is under about 0.0001), while 0.5 and 1.0 do
					// not (0.5 is over 0.00015). Every group is created with one matrix, so
					// FirstOrDefault never yields a default here.
					if (group.Bounds.IntersectsWith (m.Bounds) && Math.Abs (first_matrix.GridSize - m.GridSize) < 0.0001 * (first_matrix.GridSize + m.GridSize)) {
						targetGroup = group;
						break;
					}
				}
				if (targetGroup == null) {
					// Starts at the matrix's bounds: Mono's Rect.Union with Rect.Empty gives NaN.
					targetGroup = new DtmGroup { Bounds = m.Bounds };
					groups.Add (targetGroup);
				}

				// For a new group this leaves Bounds unchanged. For an existing one it widens the
				// bounds, which can make later matrices intersect that group.
				targetGroup.Bounds.Union (m.Bounds);
				targetGroup.Matrices.Add ((entryName, m));
			}
			Log (DEPTHMAP_DIRECTORY, $"Loaded file {entryName}");
		}

		/// <summary>
		/// Both ends are inclusive and y is the outer loop: (3, 4, 10, 11) yields (3,10), (3,11),
		/// (4,10), (4,11). When y1 &gt; y2 it yields nothing.
		/// </summary>
		private static IEnumerable<(int y, int x)> RangeYX (int y1, int y2, int x1, int x2)
		{
			for (int y = y1; y <= y2; y++) {
				for (int x = x1; x <= x2; x++) {
					yield return (y, x);
				}
			}
		}

		private static Int32 Min4i (Int32 d1, Int32 d2, Int32 d3, Int32 d4)
		{
			return Math.Min (Math.Min (d1, d2), Math.Min (d3, d4));
		}

		private static Int32 Max4i (Int32 d1, Int32 d2, Int32 d3, Int32 d4)
		{
			return Math.Max (Math.Max (d1, d2), Math.Max (d3, d4));
		}

		/// <summary>
		/// All four corners are projected because the local grid may be rotated against Web
		/// Mercator, so one corner pair need not hold the extremes. The result counts tiles
		/// inclusively: corners falling in tiles x 100..102 and y 50..51 give Int32Rect(100, 50, 3,
		/// 2). An empty input gives Int32Rect.Empty.
		/// </summary>
		private static Int32Rect LocalToTiles (Rect local, Func<Point, Point> localToWebmercator, Int32 zoom)
		{
			if (local.IsEmpty) {
				return Int32Rect.Empty;
			}

			Point wm_tl = localToWebmercator (local.TopLeft);
			System.Drawing.Point tile_tl = MVT.MetersToTile (wm_tl, zoom);
			Point wm_tr = localToWebmercator (local.TopRight);
			System.Drawing.Point tile_tr = MVT.MetersToTile (wm_tr, zoom);
			Point wm_br = localToWebmercator (local.BottomRight);
			System.Drawing.Point tile_br = MVT.MetersToTile (wm_br, zoom);
			Point wm_bl = localToWebmercator (local.BottomLeft);
			System.Drawing.Point tile_bl = MVT.MetersToTile (wm_bl, zoom);

			Int32 tilemin_x = Min4i (tile_tl.X, tile_tr.X, tile_br.X, tile_bl.X);
			Int32 tilemax_x = Max4i (tile_tl.X, tile_tr.X, tile_br.X, tile_bl.X);
			Int32 tilemin_y = Min4i (tile_tl.Y, tile_tr.Y, tile_br.Y, tile_bl.Y);
			Int32 tilemax_y = Max4i (tile_tl.Y, tile_tr.Y, tile_br.Y, tile_bl.Y);

			return new Int32Rect (tilemin_x, tilemin_y,
				tilemax_x - tilemin_x + 1, tilemax_y - tilemin_y + 1);
		}

		/// <summary>
		/// Writes a .zip beside the file, holding the file as its single entry. It writes a
		/// .zip.tmp first and then moves it onto the .zip name, so the .zip name never holds a
		/// half-written archive. The source is opened with wide sharing so other handles keep
		/// working. Any error is logged and not rethrown, so a failed compression does not stop the
		/// export.
		/// </summary>
		private void CompressOneFile (String filepath)
		{
			try {
				using (var fs = FileUtils.NewFileStream (filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete | FileShare.Inheritable)) {
					String tmpfile = Path.ChangeExtension (filepath, ".zip.tmp");
					String zipfile = Path.ChangeExtension (filepath, ".zip");
					String filename = Path.GetFileName (filepath);

					// Removes a leftover temporary archive from an interrupted run; File.Delete
					// does not throw when the file is missing.
					File.Delete (tmpfile);
					using (var z = ZipFile.Open (tmpfile, ZipArchiveMode.Create)) {
						ZipArchiveEntry e = z.CreateEntry (filename, CompressionLevel.Fastest);
						using (var zs = e.Open ()) {
							fs.CopyTo (zs, 1 << 17);
						}
					}
					Kernel32.MoveFile (tmpfile, zipfile, true);
				}
			} catch (Exception e) {
				LogException (LOG_DTMEXPORT, $"", e);
			}
		}

		/// <summary>
		/// Builds the DTM groups, writes Task_SHOW.geojson and renders colour PNG tiles from zoom
		/// 20 down to 7. It then writes depth-point vector tiles for zooms 7 to 19 and finally
		/// stores the partial-update index. The groups come from the latest ZIP archives and from
		/// the partial-update Last.dtm, which is either rebuilt or patched. Plain DTM files and
		/// archives are read only when those sources give no groups. isForced rebuilds Last.dtm and
		/// rewrites PNG tiles even when their bytes match.
		/// </summary>
		public void ToMap (ProjectExporter exporter, String timestampText, Boolean isForced)
		{
			DateTime basetime = DateTime.Now;

			// Without a colour file a default colour table is used.
			Dtm.ColorTable colortable = exporter.ColFile == null ? Dtm.ColorTable.CreateDefault () : Dtm.ColorTable.LoadFile (exporter.ColFile.FullPath);
			ITransform cs = TransformFactory.Create (CoordinateSystem);
			WebMercator geotransform_webmercator = new WebMercator ();
			Func<Point, Point> local_to_webmercator = (Point pt) =>
			 	geotransform_webmercator.GpsToLocal (cs.LocalToGps (pt));
			WebServerUploader uploader = Server.FrontendUploader;

			TaskFile taskWorkArea = null;
			if (exporter.TaskWorkarea != null) {
				taskWorkArea = TaskFile.LoadFromFile (exporter.TaskWorkarea.FullPath);
			}
			TaskFile taskShow = null;
			// A Task_SHOW.cgp found by the scan is converted here; without one, a rectangle around
			// the DTM bounds is written further down.
			String filepath_taskShow = Path.Combine (WebDirectory, FILENAME_TASK_SHOW);
			if (exporter.TaskShowFile != null && exporter.TaskShowFile.Length > 0) {
				taskShow = TaskFile.LoadFromFile (exporter.TaskShowFile.FullPath);
				taskShow.ToGeoJson (filepath_taskShow, local_to_webmercator);
			}

			List<DtmGroup> grouped_dtm_matrices = new List<DtmGroup> ();

			if (exporter.ZipLastFile != null && exporter.ZipLastFile.Count > 0) {
				foreach (U.FileInfo each in exporter.ZipLastFile) {
					String zipFile = each.FullPath;
					Log ("ZIP", $"Latest ZIP is {zipFile}");
					using (ZipArchive archive = ZipFile.OpenRead (zipFile)) {
						foreach (ZipArchiveEntry entry in archive.Entries) {
							AddDtmAsDisconnectedAreas (grouped_dtm_matrices, $"{zipFile}/{entry.FullName}", Document.Load (entry), taskWorkArea?.Bounds);
						}
					}
				}
			}

			// The partial-update branch keeps a merged Last.dtm under SourceDirectory/Temp. It
			// either rebuilds that file from all scans or applies only the partial files added
			// since LastPartialUpdate.
			if (exporter.PartialZipLastIndex != null && exporter.PartialZipLastIndex.Count > 0) {
				var oldIndex = PartialUpdateScan.Parse (LastPartialUpdate);
				bool isFullUpdateRequired = isForced || PartialUpdateScan.IsFullUpdateRequired (oldIndex, exporter.PartialZipLastIndex);
				var last_file = Path.Combine (SourceDirectory, TEMPORARY_DIRECTORY, FILENAME_LAST_DTM);
				var isOk = false;
				// Opening the file read-only is a health check: a missing or unreadable Last.dtm
				// forces a rebuild. A forced run skips the check, since it rebuilds anyway.
				if (!isForced && File.Exists (last_file)) {
					try {
						using (new DtmEx.Document (last_file, DtmEx.DocumentMode.READONLY)) {
							isOk = true;
							Thread.Sleep (0);
						}
					} catch (Exception e) {
						Log (LOG_DTMEXPORT, $"Problem: the file {last_file} is damaged! Reason: {e.Message}");
					}
				}

				if (isFullUpdateRequired || !isOk) {
					Server?.LogProjectActivity (this, $"Re-creating {FILENAME_LAST_DTM}", ProjectState.RUNNING);

					// Settings come from the first scan whose first file is not skipped, or else
					// from the first scan's first file. The new document's settings keep only
					// those of the MUNi and LAVd area sections that this file contains.
					String firstZip = exporter.PartialZipLastIndex
						.Where (scan => !scan.SkipFirstFile)
						.Select (scan => scan.FirstFile.FullPath)
						.FirstOrDefault ();
					if (firstZip == null) {
						firstZip = exporter.PartialZipLastIndex.Select (scan => scan.FirstFile.FullPath).First ();
					}
					DtmEx.DocumentSettings tmpSettings = DtmEx.DocumentSettings.LoadFromFirstEntryInZip (firstZip);
					Log (LOG_DTMEXPORT, $"Reading settings from {firstZip}");
					DtmEx.SectionName[] sectionsUsed = (from sn in new[] { DtmEx.SectionName.MUNi, DtmEx.SectionName.LAVd }
														where tmpSettings.AreaElements.Contains (sn)
														select sn).ToArray ();
					DtmEx.DocumentSettings settings = new DtmEx.DocumentSettings (tmpSettings.AreaSize, tmpSettings.Grid, sectionsUsed);

					DateTime start = DateTime.Now;
					Directory.CreateDirectory (Path.GetDirectoryName (last_file));

					Log (LOG_DTMEXPORT, $"Re-creating {last_file}");
					using (DtmEx.Document basedoc = new DtmEx.Document (last_file, DtmEx.DocumentMode.WRITEONLY, settings)) {
						List<string> fullpath_dtms = new List<string> ();
						foreach (var scan in exporter.PartialZipLastIndex) {
							if (!scan.SkipFirstFile) {
								fullpath_dtms.Add (scan.FirstFile.FullPath);
							}
						}
						foreach (var scan in exporter.PartialZipLastIndex) {
							foreach (var partialfile in scan.AllPartialFiles) {
								fullpath_dtms.Add (partialfile.FullPath);
							}
						}
						// Files are applied in the order of the timestamps in their names. Nothing
						// is applied until the first file whose name starts with
						// PARTIAL_PREFIX_FIRST, so every diff lands on a complete base. For
						// example, with files at t1 (partial), t2 (first) and t3 (partial), t1 is
						// skipped and then t2 and t3 are applied.
						fullpath_dtms.Sort (FileName.CompareTimestamps);
						bool isStarted = false;
						foreach (String fullpath_dtm in fullpath_dtms) {
							if (!isStarted && Path.GetFileName (fullpath_dtm).StartsWith (PartialUpdateScan.PARTIAL_PREFIX_FIRST, StringComparison.InvariantCultureIgnoreCase)) {
								isStarted = true;
							}
							if (isStarted) {
								Log (LOG_DTMEXPORT, $"Loading {fullpath_dtm}");
								bool isLoaded = false;
								try {
									using (DtmEx.Document each = DtmEx.Document.AutoLoadReadOnly (fullpath_dtm)) {
										isLoaded = true;
										basedoc.ApplyDiff (each, DtmEx.MergeOptions.NONE);
									}
								} catch (Exception e) when (!isLoaded) {
									LogException (LOG_DTMEXPORT, $"Cannot load {fullpath_dtm} for re-creating {FILENAME_LAST_DTM}", e);
								}
							}
						}
						basedoc.Flush ();
					}
					Log (LOG_DTMEXPORT, $"Compressing fully recreated file {last_file}");
					CompressOneFile (last_file);

					DateTime end = DateTime.Now;
					TimeSpan duration = end.Subtract (start);
					Log (LOG_DTMEXPORT, Invariant ($"Recreated {FILENAME_LAST_DTM} in {duration.TotalSeconds:F1} seconds."));
					// After a rebuild, the whole Last.dtm is split and grouped like any other
					// source.
					AddDtmAsDisconnectedAreas (grouped_dtm_matrices, FILENAME_LAST_DTM, Document.Load (last_file), taskWorkArea?.Bounds);
				} else {
					Server?.LogProjectActivity (this, $"Partial update", ProjectState.RUNNING);

					List<Dtm.Document> loaded_documents = new List<Dtm.Document> ();
					int loaded_partial_updates = 0;
					int points_modified = 0;
					Log (LOG_DTMEXPORT, $"Updating {last_file}");
					using (DtmEx.Document file = new DtmEx.Document (last_file, DtmEx.DocumentMode.READWRITE)) {
						// Based on SanityCheckAndWeed() those scans
						// that have not been updated completely will
						// not be returned of those scans that have
						// been modified. Taking the ones between the
						// old and the new means that now the file is
						// consistent, so
						//
						//    update.fromFile <= file.toFile <= archive.toFile
						//
						int count = exporter.PartialZipLastIndex.Count;
						// oldIndex is read at the same position as the new index, so both lists
						// must hold the scans in the same order. For each scan with a FileIndex,
						// the partial files whose leading number runs from the old index + 1 (0
						// when there was none) up to the new index are merged into a scratch
						// tmp.dtm. That file is then added to Last.dtm with OVERWRITE. Example:
						// old index 4 and new index 7 apply files 5, 6 and 7.
						for (int i = 0; i < count; i++) {
							PartialUpdateScan wanted = exporter.PartialZipLastIndex[i];
							if (!wanted.FileIndex.HasValue) {
								continue;
							}
							String tmpFile = Path.Combine (Path.GetDirectoryName (wanted.FirstFile.FullPath), "tmp.dtm");
							File.Delete (tmpFile);
							using (DtmEx.Document tmp = new DtmEx.Document (tmpFile, DtmEx.DocumentMode.WRITEONLY, file.Settings)) {
								PartialUpdateScan old = oldIndex[i];
								Int32 fromFile = old.FileIndex.HasValue ? 1 + old.FileIndex.Value : 0;
								Int32 toFile = wanted.FileIndex.Value;
								foreach (var scan in wanted.AllPartialFiles) {
									// The file number is read from the start of the file name up
									// to '_'.
									int fi = InvariantCultureUtils.ParsePrefixInt (scan.Name, '_');
									if (fromFile <= fi && fi <= toFile) {
										Log (LOG_DTMEXPORT, $"Loading {scan.FullPath}");
										bool isLoaded = false;
										try {
											using (DtmEx.Document each = DtmEx.Document.OpenMemoryCacheFromZipReadOnly (scan.FullPath)) {
												isLoaded = true;
												tmp.ApplyDiff (each, DtmEx.MergeOptions.NONE);
												loaded_partial_updates++;
											}
										} catch (Exception e) when (!isLoaded) {
											LogException (LOG_DTMEXPORT, $"Cannot load {scan.FullPath} for partial update", e);
										}
									}
								}
								tmp.Flush ();
								points_modified += tmp.Areas.Count;
								file.AddDocument (tmp, DtmEx.AddOptions.OVERWRITE);
							}
							// Each scratch file is reloaded only to give the bounds of the area
							// that changed.
							loaded_documents.Add (Document.Load (tmpFile));
						}
						file.Flush ();
					}
					Document last_document = Document.Load (last_file);
					Log (LOG_DTMEXPORT, $"Compressing partially updated file {last_file}");
					CompressOneFile (last_file);

					Matrix document_matrix;
					try {
						document_matrix = new Matrix (last_document);
					} catch (Exception e) {
						Log (LOG_DTMEXPORT, "Cannot load file " + last_file + " because: " + e.Message);
						throw;
					}
					// Each changed area becomes its own group: its Bounds are that area's bounds,
					// but its matrix is the full Last.dtm. Raster tile ranges and depth points are
					// therefore computed only around the changed areas, while the values still
					// come from the complete merged file.
					foreach (var each in loaded_documents) {
						var group = new DtmGroup {
							Bounds = each.GetBounds ()
						};
						group.Matrices.Add ((FILENAME_LAST_DTM, document_matrix));
						grouped_dtm_matrices.Add (group);
					}
				}
			}

			// Plain DTM files, loose or inside any archive SharpCompress opens, are used only when
			// neither ZIP source produced a group.
			if (grouped_dtm_matrices.Count == 0) {
				foreach (U.FileInfo each in exporter.DtmFiles) {
					if (ProjectExporter.IsCompressedArchive (Path.GetExtension (each.Name).ToLower ())) {
						using (var archive = ArchiveFactory.Open (each.FullPath)) {
							foreach (var entry in archive.Entries) {
								if (!entry.IsDirectory) {
									String filename_lc = Path.GetFileName (entry.Key).ToLower ();
									if (Path.GetExtension (filename_lc) == ".dtm" && ProjectExporter.IsDtmFilenameOk (filename_lc)) {
										AddDtmAsDisconnectedAreas (grouped_dtm_matrices, each.FullPath + "/" + entry.Key, Document.Load (entry), taskWorkArea?.Bounds);
									}
								}
							}
						}
					} else {
						AddDtmAsDisconnectedAreas (grouped_dtm_matrices, each.FullPath, Document.Load (each.FullPath), taskWorkArea?.Bounds);
					}
				}
			}

			// The union starts from the first group's bounds rather than Rect.Empty, for the same
			// reason as the group creation in AddDtmAsDisconnectedAreas.
			Rect bounds = Rect.Empty;
			if (grouped_dtm_matrices.Count > 0) {
				bounds = grouped_dtm_matrices[0].Bounds;
				for (int i = 1; i < grouped_dtm_matrices.Count; i++) {
					bounds.Union (grouped_dtm_matrices[i].Bounds);
				}
			}

			// With no Task_SHOW source, the outline is the DTM bounding rectangle. When there is
			// no DTM either, nothing is written and any earlier file stays.
			if (taskShow == null) {
				if (bounds.IsEmpty) {
					Log ("Task_SHOW", $"No Task_SHOW.cgp, no DTM, not generating {FILENAME_TASK_SHOW}.");
				} else {
					TaskFile tf = new TaskFile {
						Name = Path.GetFileNameWithoutExtension (FILENAME_TASK_SHOW),
						Bounds = bounds,
						Points = new List<Point> () {
							bounds.TopLeft, bounds.TopRight, bounds.BottomRight, bounds.BottomLeft
						},
					};
					tf.ToGeoJson (filepath_taskShow, local_to_webmercator);
				}
			}
			// For each group this finds the smallest grid size over all groups and a GPS rectangle
			// padded by one local unit on each side. export_miny ends as the Top of the last
			// group's rectangle and is the latitude used for every ground-resolution figure below.
			// With no groups, min_gridsize stays -1.
			List<Rect> webmercator_areas = new List<Rect> ();
			double export_miny = 0;
			double min_gridsize = -1;
			foreach (var group in grouped_dtm_matrices) {
				var local_matrices = group.Matrices;
				var local_bounds = group.Bounds;

				var groupGridSize = local_matrices.Min (e => e.Item2.GridSize);
				if (min_gridsize < 0) {
					min_gridsize = groupGridSize;
				} else {
					min_gridsize = Math.Min (groupGridSize, min_gridsize);
				}

				Point tl = new Point (local_bounds.X - 1, local_bounds.Y - 1);
				Point br = new Point (local_bounds.Right + 1, local_bounds.Bottom + 1);
				Rect webmercator_area = new Rect (cs.LocalToGps (tl), cs.LocalToGps (br));
				webmercator_areas.Add (webmercator_area);
				export_miny = webmercator_area.Top;
			}

			// One colour-table key maps to the points list, which each depth zoom clears and
			// refills. The dictionary passed to DepthPoint.ToMapTiles therefore always holds the
			// current zoom's points.
			List<DepthPoint> points = new List<DepthPoint> ();
			Dictionary<String, List<DepthPoint>> all_points = new Dictionary<String, List<DepthPoint>> {
				{$"{Name}.{COLORMAP_DIRECTORY}", points}
			};

			int tile_count = 0;
			bool raster_needed = false;
			// Maps tile x to the set of tile y for the PNGs written at the current zoom. It is
			// cleared at each zoom and read by the finer-tile cleanup.
			Dictionary<int, HashSet<int>> tiles_written_x2y = new Dictionary<int, HashSet<int>> ();
			int tiles_skipped_count = 0;

			String my_map_directory = MyMapDirectory;

			// Despite the parameter name, the set holds exact lower-cased file names such as
			// "40.png". A missing directory yields nothing, and so does a listing failure, after
			// it is logged.
			IEnumerable<String> GetFilenames (String dirpath, HashSet<String> prefixes)
			{
				IEnumerable<String> files = null;
				try {
					if (Directory.Exists (dirpath)) {
						files = Directory.EnumerateFiles (dirpath, "*.*", SearchOption.TopDirectoryOnly);
					}
				} catch (Exception e) {
					Log ("MapExport", $"Cannot list directory {dirpath} because:{e.Message}");
				}

				if (files == null)
					yield break;

				foreach (String filepath in files) {
					String filename = Path.GetFileName (filepath).ToLowerInvariant ();
					if (!prefixes.Contains (filename))
						continue;

					yield return filepath;
				}
			}

			// Zooms run from finest to coarsest. A zoom is skipped when its ground resolution is
			// finer than half the smallest grid size: with min_gridsize 1, any zoom whose
			// resolution is below 0.5 is skipped. With no groups the threshold is -0.5, so nothing
			// is skipped, the tile list is empty and only the tracker deletions run. raster_needed
			// records that a finer zoom was skipped.
			for (int level_of_detail = MAX_LEVEL_OF_DETAIL; level_of_detail > 6; level_of_detail--) {
				double groundResolution = TileSystem.GroundResolution (export_miny, level_of_detail);
				if (groundResolution < 0.5 * min_gridsize) {
					Server?.LogProjectActivity (this, Invariant ($"Gridsize {min_gridsize} Level {level_of_detail} skipped because ground resolution: {groundResolution}"), ProjectState.RUNNING);
					raster_needed = true;
					continue;
				}

				TileTrackerForDelete png_tile_tracker
					= new TileTrackerForDelete (
						exporter.DeleteAreaFileListLoaded,
						Path.Combine (my_map_directory, COLORMAP_DIRECTORY), level_of_detail, ".png", local_to_webmercator);

				Exception dtm_ex = null;
				// Coordinates of tiles containing the DTM file
				List<(int y, int x)> dtm_tile_yx_range = new List<(int, int)> ();
				// TopLeft holds the smaller latitude, whose tile Y is the larger, so the y range
				// runs from maxTile.Y - 1 up to minTile.Y + 1. One tile of padding is added on
				// every side.
				foreach (Rect i_area in webmercator_areas) {
					System.Drawing.Point minTile = TileSystem.PixelToTile (TileSystem.LatLongToPixelXY (i_area.TopLeft, level_of_detail));
					System.Drawing.Point maxTile = TileSystem.PixelToTile (TileSystem.LatLongToPixelXY (i_area.BottomRight, level_of_detail));
					dtm_tile_yx_range.AddRange (RangeYX (maxTile.Y - 1, minTile.Y + 1, minTile.X - 1, maxTile.X + 1));
				}

				Server?.LogProjectActivity (this, $"DTM export raster level {level_of_detail}", ProjectState.RUNNING);

				dtm_ex = null;
				tiles_written_x2y.Clear ();

				// Up to three tiles render at once. dtm_ex is shared without a lock, tile_count is
				// counted with Interlocked, the png tracker locks itself and tiles_written_x2y is
				// updated only inside its lock.
				Parallel.ForEach (
					dtm_tile_yx_range,
					new ParallelOptions {
						MaxDegreeOfParallelism = 3
					},
					(tile_yx) => {
						// Each of the 256 × 256 pixels is mapped back to project coordinates. It
						// takes its value from the first group, and within that group from the
						// last matrix, that holds a non-NaN value there; pixels with no value are
						// left untouched in the new bitmap.
						var (tile_y, tile_x) = tile_yx;

						System.Drawing.Point basePixel = TileSystem.TileXYToPixelXY (new System.Drawing.Point (tile_x, tile_y));
						int each_tile_pixel_count = 0;
						using (Bitmap dtm_image = new Bitmap (256, 256)) {
							// x is towards east, y is towards south
							for (int each_local_y = 0; each_local_y < 256; each_local_y++) {
								for (int each_local_x = 0; each_local_x < 256; each_local_x++) {
									System.Drawing.Point pixel_location = new System.Drawing.Point (basePixel.X + each_local_x, basePixel.Y + each_local_y);
									try {
										Point gps_point = TileSystem.PixelXYToLatLong (pixel_location, level_of_detail);
										Point local_point = cs.GpsToLocal (gps_point);
										Boolean inserted = false;
										foreach(var group in grouped_dtm_matrices)
										{
											var matrices = group.Matrices;
											for (int each_matrix_index = matrices.Count - 1; each_matrix_index >= 0; each_matrix_index--) {
												Matrix matrix = matrices[each_matrix_index].Item2;
												var (in_range, matrix_location) = matrix.GetIndices (local_point);
												if (!in_range) {
													continue;
												}
												Single matrix_z = matrix[matrix_location.Y, matrix_location.X];
												if (Single.IsNaN (matrix_z)) {
													continue;
												}

												each_tile_pixel_count++;

												Color color = colortable.ColorOfZ (matrix_z);
												Single prev_col = matrix[matrix_location.Y, Math.Max (0, matrix_location.X - 1)];
												// Flat colouring is used when 3D is off, in the
												// first matrix column, or when the left neighbour is
												// NaN. Otherwise the colour is scaled by (z − left)
												// × 3 + 0.625. A rise of 0.1 gives 0.925, so red 200
												// becomes 185; equal heights give 0.625, so 200
												// becomes 125; a drop of 0.25 gives -0.125, which
												// clips to black.
												if (!Is3d || matrix_location.X == 0 || Single.IsNaN (prev_col)) {
													dtm_image.SetPixel (each_local_x, each_local_y, color);
													inserted = true;
													break;
												}
												double diff = (matrix_z - prev_col) * 3 + 0.625;
												Color sdiff = Color.FromArgb (
													ClipColorComponent (diff * color.R),
													ClipColorComponent (diff * color.G),
													ClipColorComponent (diff * color.B));
												dtm_image.SetPixel (each_local_x, each_local_y, sdiff);
												inserted = true;
												break;
											}
											if (inserted) {
												break;
											}
										}
									} catch (Exception e) {
										dtm_ex = e;
									}
								}
							}

							// Tiles with no pixels are neither written nor tracked, so the tracker
							// may delete an older file there. Tiles with pixels but an error are
							// tracked, yet their files are deleted (or a delete request is posted)
							// instead of written.
							Boolean fileHasError = dtm_ex != null;
							Boolean fileHasPixels = each_tile_pixel_count > 0;
							Boolean isOk = fileHasPixels && !fileHasError;
							if (fileHasPixels) {
								png_tile_tracker.FileWritten (new System.Drawing.Point (tile_x, tile_y));
								String unix_directory = Path.Combine (COLORMAP_DIRECTORY, level_of_detail.ToString (CultureInfo.InvariantCulture), tile_x.ToString (CultureInfo.InvariantCulture));
								String unix_filepath = Path.Combine (unix_directory, tile_y.ToString (CultureInfo.InvariantCulture) + ".png");
								Directory.CreateDirectory (Path.Combine (my_map_directory, unix_directory));
								Directory.CreateDirectory (Path.Combine (MyWorkDirectory, unix_directory));
								if (isOk) {
									int written = Interlocked.Increment (ref tile_count);
									Server?.LogProjectActivity (this, $"Write {written}: {unix_filepath}", ProjectState.RUNNING);
								}
								using (MemoryStream ms = new MemoryStream ()) {
									dtm_image.Save (ms, System.Drawing.Imaging.ImageFormat.Png);

									// ToArray() gives the PNG's bytes alone: GetBuffer()'s array is
									// longer than the PNG, and its spare bytes would be written too.
									long pngSize = ms.Position;
									byte[] pngBytes = ms.ToArray ();

									// Compares the new PNG byte for byte with the work-directory
									// copy. When they are equal, both writes and the upload are
									// skipped and the tile counts as skipped. A forced export
									// always writes.
									Boolean fileExists = false;
									var localFile = Path.Combine (MyWorkDirectory, unix_filepath);
									try {
										if (!isForced && File.Exists (localFile)) {
											byte[] fileBytes = File.ReadAllBytes (localFile);
											if (fileBytes.Length == pngSize) {
												Boolean equal = true;
												for (int k = 0; k < fileBytes.Length; ++k) {
													if (fileBytes[k] != pngBytes[k]) {
														equal = false;
														break;
													}
												}
												fileExists = equal;
											}
										}
									} catch (Exception e) {
										// Something wrong while comparing file content, assume file does not exist
										Log ("MapExport", $"{Name}: Internal error processing {localFile} because: {Utils.InnermostMessage (e)}");
									}
									if (!fileExists) {
										WriteFileIfOkDeleteOtherwise (localFile, pngBytes, isOk);
										var out_png_file = Path.Combine (my_map_directory, unix_filepath);
										if (uploader == null) {
											WriteFileIfOkDeleteOtherwise (out_png_file, pngBytes, isOk);
										} else {
											String frontendPath = MapServerViewModel.ServerPathToFrontendPath (
												out_png_file);
											if (isOk) {
												uploader.PostOverwriteFileRequest (frontendPath, new MemoryStream (pngBytes, 0, (int)pngSize));
											} else {
												uploader.PostDeleteFileRequest (frontendPath);
											}
										}
									}

									// The skip counter and the per-zoom map are shared by the
									// parallel tile workers, hence the lock.
									lock (tiles_written_x2y) {
										if (fileExists) {
											tiles_skipped_count++;
										}

										if (!tiles_written_x2y.TryGetValue (tile_x, out var tiles_y)) {
											tiles_y = new HashSet<int> ();
											tiles_written_x2y.Add (tile_x, tiles_y);
										}
										tiles_y.Add (tile_y);
									}
								}
							}
						}
					});

				// Runs when a finer zoom was skipped and this zoom wrote tiles. It deletes PNGs
				// lying beneath the written tiles at every finer zoom, up to one level beyond the
				// maximum, from the work and map directories. The factor doubles per level: tile
				// (10, 20) here covers x 20–21, y 40–41 one level down and x 40–43, y 80–83 two
				// levels down. raster_needed is reset, so the cleanup runs once.
				if (raster_needed && tiles_written_x2y.Count > 0) {
					raster_needed = false;
					int scale_factor = 2; // each tile covers for factor x factor original tiles, upscaled pixel-to-pixel
					for (int zoom = level_of_detail + 1; zoom <= MAX_LEVEL_OF_DETAIL + 1; zoom++) {
						List<String> localpaths_to_be_deleted = new List<String> ();
						Dictionary<int, HashSet<String>> parent_tiles_to_delete = new Dictionary<int, HashSet<string>> ();
						foreach (var tilemap_x in tiles_written_x2y) {
							for (int i = 0; i < scale_factor; i++) {
								int parent_tiles_key = tilemap_x.Key * scale_factor + i;
								HashSet<String> parent_tiles_value = null;
								if (!parent_tiles_to_delete.TryGetValue (parent_tiles_key, out parent_tiles_value)) {
									parent_tiles_value = new HashSet<string> ();
									parent_tiles_to_delete.Add (parent_tiles_key, parent_tiles_value);
								}
								foreach (Int32 tile_y in tilemap_x.Value) {
									for (int j = 0; j < scale_factor; j++) {
										parent_tiles_value.Add ($"{tile_y * scale_factor + j}.png");
									}
								}
							}
						}

						String zoom_string = zoom.ToString (CultureInfo.InvariantCulture);
						foreach (var to_be_deleted in parent_tiles_to_delete) {
							String dirpath = Path.Combine (
								COLORMAP_DIRECTORY,
								zoom_string,
								to_be_deleted.Key.ToString (CultureInfo.InvariantCulture));
							localpaths_to_be_deleted.AddRange (GetFilenames (Path.Combine (MyWorkDirectory, dirpath), to_be_deleted.Value));
							localpaths_to_be_deleted.AddRange (GetFilenames (Path.Combine (my_map_directory, dirpath), to_be_deleted.Value));
						}
						int files_deleted = 0;
						int files_deleted_fail = 0;
						foreach (String todelete in localpaths_to_be_deleted) {
							try {
								File.Delete (todelete);
								files_deleted++;
							} catch (Exception) {
								files_deleted_fail++;
							}
						}
						if (localpaths_to_be_deleted.Count > 0) {
							Log ("MapExport", $"{Name}: DTM level {zoom}: Deleting OLD files: {files_deleted} deleted, failed to delete {files_deleted_fail} files.");
						}

						scale_factor *= 2;
					}
				}

				// Deletes this zoom's tiles that the tracker saw no FileWritten call for; tiles
				// left without pixels in this run fall into that set.
				int tiles_deleted = png_tile_tracker.DeleteNotWrittenTiles ();
				if (tiles_deleted > 0) {
					Log ("MapExport", $"Zoom {level_of_detail} Deleted {tiles_deleted} colour tiles.");
				}
			}
			if (uploader != null) {
				Log ("ToMap", "Flushing the raster file upload queue");
				uploader.FlushAsync ().GetAwaiter().GetResult();
			}

			DateTime end_loop = DateTime.Now;
			double loopElapsedSeconds = end_loop.Subtract (basetime).TotalSeconds;
			// The rate divides by the time since the method began, which includes DTM loading.
			double tilesPerSecond = tile_count / loopElapsedSeconds;
			Log ("MapExport", Invariant ($"{Name}: Exported {tile_count} and skipped {tiles_skipped_count} raster tiles") +
				Invariant ($" in {loopElapsedSeconds:F1} seconds at {tilesPerSecond:F2} tiles/sec."));

			Int32 total_tiles_written = 0;
			// Depth points: for each zoom from 7 to 19, each group's matrices are thinned to about
			// one point per 25 pixels, keeping the largest value in each block. The points are
			// then written as vector tiles to both directories.
			for (int depthZoomLevel = 7; depthZoomLevel <= 19; depthZoomLevel++) {
				double groundResolution = TileSystem.GroundResolution (export_miny, depthZoomLevel);

				Server?.LogProjectActivity (this, $"DTM export depth points zoom {depthZoomLevel}", ProjectState.RUNNING);

				TileTrackerForDelete tile_tracker
					= new TileTrackerForDelete (
						exporter.DeleteAreaFileListLoaded,
						Path.Combine (my_map_directory, DEPTHMAP_DIRECTORY), depthZoomLevel, FILE_EXTENSION_VECTORTILE, local_to_webmercator);


				points.Clear ();
				foreach(var group in grouped_dtm_matrices) {
					Rect iarea = group.Bounds;
					Int32Rect webmercatorBounds = LocalToTiles (iarea, local_to_webmercator, depthZoomLevel);
					// Expands the group bounds on every side by one tile's width, that is 256
					// pixels at this zoom's ground resolution.
					Double expand_size = groundResolution * 256;
					Rect iarea_expanded = new Rect
					{
						X = iarea.X - expand_size,
						Y = iarea.Y - expand_size,
						Width = iarea.Width + 2 * expand_size,
						Height = iarea.Height + 2 * expand_size,
					};
					for (int i_x = group.Matrices.Count - 1; i_x >= 0; i_x--) {
						(String fullpath_ematrix, Matrix ematrix) = group.Matrices[i_x];
						// Matrices whose source path contains "lidar", in any letter case, give no
						// depth points.
						if (fullpath_ematrix.ToLower ().Contains ("lidar")) {
							continue;
						}
						Rect cut_area = iarea_expanded;
						cut_area.Intersect (ematrix.Bounds);
						if (cut_area == Rect.Empty)
							continue;

						double gridsize = ematrix.GridSize;
						// gap is the block size in grid cells for about 25 pixels. Ground
						// resolution 0.6 with grid size 1 gives round(15) = 15 cells and halfgap
						// 7, and the search window then runs from -7 to 6 around each centre. A
						// zoom finer than the grid gives gap 1 and halfgap 0, so only the centre
						// value is used.
						Int32 gap = Math.Max (1, (Int32)Math.Round (25 * groundResolution / gridsize));
						Int32 halfgap = gap / 2;
						// Each iteration handles gap x gap group of points
						Int32 numj = ematrix.GetLength (0);
						Int32 numi = ematrix.GetLength (1);
						// Centres start one gap in from the start of each axis and stop while a
						// full gap remains before the end.
						for (Int32 j = gap; j + gap <= numj; j += gap) {
							for (Int32 i = gap; i + gap <= numi; i += gap) {
								Int32 jj = j;
								Int32 ii = i;
								float z = ematrix[j, i];

								// Matrice contains z coordinates in a grid array, 
								// the grid is aligned in the local coordinate system.
								// (i, j) contains the z value for
								// that aligned grid. The grid starts from a corner
								// of the data file and extends towards south-east.
								// The coordinates of the grid corner are multiples
								// of the gridsize. The original DTM format had integer
								// coordinates, the new DTM Ex format may contain non-integer
								// grid size.
								Point location = ematrix.IndicesToCoordinates (new System.Drawing.Point (i, j));
								// Blocks are chosen by their centre, but the kept point is
								// wherever the largest value lies in the window.
								if (!cut_area.Contains (location))
									continue;

								for (Int32 k = -halfgap; k < halfgap; ++k) {
									Int32 j2 = j + k;
									if (j2 < 0 || j2 >= numj)
										continue;

									for (Int32 m = -halfgap; m < halfgap; ++m) {
										Int32 i2 = i + m;
										if (i2 < 0 || i2 >= numi)
											continue;

										float float2 = ematrix[j2, i2];
										if (Single.IsNaN (float2))
											continue;

										if (Single.IsNaN (z) || float2 > z) {
											jj = j2;
											ii = i2;
											z = float2;
										}
									}
								}

								// A block whose whole window is NaN adds nothing.
								if (Single.IsNaN(z))
									continue;

								Point location2 = ematrix.IndicesToCoordinates (new System.Drawing.Point (ii, jj));
								Point webmercator_point = local_to_webmercator (location2);
								System.Drawing.Point pixelAdjusted = MVT.MetersToTile (webmercator_point, depthZoomLevel);
								// Only points whose tile lies in the group's own tile rectangle,
								// computed from the unexpanded bounds, are kept.
								if (webmercatorBounds.Contains (pixelAdjusted)) {
									points.Add (DepthPoint.Create (webmercator_point, z, fullpath_ematrix));
								}
							}
						}
					}
				}

				Int32 tiles_written = 0;
				{
					// Splits the current points into tiles keyed by tile x and y; timestampText is
					// passed along with them.
					Dictionary<System.Drawing.Point, MapData.VectorTile.Tile> tiles = DepthPoint.ToMapTiles (all_points, depthZoomLevel, timestampText);

					using (MemoryStream ms = new MemoryStream ()) {
						String[] mapDirectoryPair = new string[2] {
							Path.Combine (MyWorkDirectory, DEPTHMAP_DIRECTORY),
							Path.Combine (my_map_directory, DEPTHMAP_DIRECTORY),
						};
						foreach (KeyValuePair<System.Drawing.Point, MapData.VectorTile.Tile> iter in tiles) {
							String diffPath = MVT.TileFilePath (depthZoomLevel, iter.Key, "");
							tiles_written++;
							tile_tracker.FileWritten (iter.Key);
							Server?.LogProjectActivity (this, $"Write {tiles_written}: {diffPath}", ProjectState.RUNNING);

							ms.Seek (0, SeekOrigin.Begin);
							ms.SetLength (0);
							iter.Value.WriteTo (ms);
							// The stream is reused for every tile, and GetBuffer returns its whole
							// internal array, so exactly ms.Position bytes are written. The upload
							// gets its own copy because the next tile overwrites this buffer.
							Byte[] bytes = ms.GetBuffer ();

							for (int i = 0; i < mapDirectoryPair.Length; ++i) {
								String path = Path.Combine (mapDirectoryPair[i], diffPath);
								// Index 0 is always the work directory on disk; index 1 is the map
								// directory, written on disk or sent through the uploader.
								if (uploader != null && i == 1) {
									int len = (int)ms.Position;
									Byte[] localBytes = new Byte[len];
									Array.Copy (bytes, localBytes, len);
									String frontendPath = MapServerViewModel.ServerPathToFrontendPath (path);
									uploader.PostOverwriteFileRequest (frontendPath, new MemoryStream (localBytes));
								} else {
									Directory.CreateDirectory (Path.GetDirectoryName (path));
									using (FileStream stream = FileUtils.NewFileStream (path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 17,
										FileOptions.SequentialScan)) {
										stream.Write (bytes, 0, (int)ms.Position);
									}
								}
							}
						}
						total_tiles_written += tiles_written;

						Int32 tiles_deleted = tile_tracker.DeleteNotWrittenTiles ();
						if (tiles_deleted > 0) {
							Log ("ToMap", $"Zoom {depthZoomLevel}: Deleted {tiles_deleted} depth tiles.");
						}
					}
				}
			}
			if (uploader != null) {
				Log ("ToMap", "Flushing the depth file upload queue");
				uploader.FlushAsync ().GetAwaiter().GetResult();
			}

			DateTime end_zoom = DateTime.Now;
			Log ("MapExport", Invariant ($"{Name}: DTM: Exported {total_tiles_written} vector tiles in {end_zoom.Subtract (end_loop).TotalSeconds:F1} seconds."));

			DateTime end_outer = DateTime.Now;
			Log (DEPTHMAP_DIRECTORY, Invariant ($"{Name}: Time spent: {end_outer.Subtract (basetime).TotalSeconds:F1} seconds."));

			// The index is recorded only after all tiles are written, so an export that throws
			// earlier leaves the previous value for the next partial update.
			if (IsPartialUpdate && exporter.PartialZipLastIndex != null) {
				LastPartialUpdate = PartialUpdateScan.ToString (exporter.PartialZipLastIndex);
			} else {
				LastPartialUpdate = "";
			}
		}

		/// <summary>
		/// LockBits in 32bpp ARGB gives four bytes per pixel with alpha at offset 3 on
		/// little-endian systems. The file counts as empty only when every pixel's alpha is 0. The
		/// pixels are read as one run of width × height, which works because a 32-bit row has no
		/// padding.
		/// </summary>
		private unsafe static Boolean IsTileBitmapFileEmpty (String filepath)
		{
			using (Bitmap bmp = new Bitmap (filepath)) {
				Rectangle sourceRect = new Rectangle (0, 0, bmp.Width, bmp.Height);

				System.Drawing.Imaging.BitmapData data = bmp.LockBits (sourceRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				try {
					int cr = data.Width * data.Height;

					Byte* src = (Byte*)data.Scan0;
					for (int i = 0; i < cr; i++) {
						if (src[4 * i + 3] != 0) {
							return false;
						}
					}
				} finally {
					bmp.UnlockBits (data);
				}

				return true;
			}
		}

		/// <summary>
		/// Blocks until the process ends and returns its exit code.
		/// </summary>
		private static Int32 StartAndWaitForExit (ProcessStartInfo psi)
		{
			using (Process process = Process.Start (psi)) {
				process.WaitForExit ();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Names the folder prefix_yyyyMMdd_HHmmss_NN under the system temp path, starting at 01.
		/// While creation reports false, it sleeps 100 ms and tries the next number, with no upper
		/// limit.
		/// </summary>
		private static String CreateTemporaryDirectory (String prefix, DateTime now)
		{
			String temporaryPath;
			int attempt = 0;
			for (; ; ) {
				attempt++;
				String filename = $"{prefix}_{now.Year:D4}{now.Month:D2}{now.Day:D2}_{now.Hour:D2}{now.Minute:D2}{now.Second:D2}_{attempt:D2}";

				temporaryPath = Path.Combine (Path.GetTempPath (), filename);
				if (Kernel32.CreateDirectoryIfItDoesNotExist (temporaryPath)) {
					break;
				}

				Thread.Sleep (100);
			}
			return temporaryPath;
		}

		/// <summary>
		/// Runs GDAL Python scripts from the server's PyPy directory. Each source GeoTIFF gets band
		/// 4 marked as alpha in place, and all of them are merged into map.tif in a temporary
		/// directory. The merged file gets the same marking, and gdal2tiles cuts XYZ PNG tiles for
		/// zooms 2 to 22 using the project's EPSG code. Fully transparent tiles are deleted before
		/// the rest go into the TIF tree through CopyXyzTilesOver. A script with a non-zero exit
		/// code is logged and the run continues.
		/// </summary>
		public void GeoTiffToMap (ProjectExporter exporter, String timestampText, Boolean isForced)
		{
			DateTime globalstart = DateTime.Now;
			String pypydir = Server.PyPyDirectory;
			String python_exe = Path.Combine (pypydir, "python.exe");
			void RunPython (String workingDirectory, String script, String args)
			{
				String cmd = Path.Combine (pypydir, "Scripts", script);
				ProcessStartInfo psi = new ProcessStartInfo (python_exe) {
					UseShellExecute = false,
					WorkingDirectory = workingDirectory,
					Arguments = $"\"{cmd}\" {args}",
					WindowStyle = ProcessWindowStyle.Minimized,
					CreateNoWindow = true,
				};
				if (StartAndWaitForExit (psi) != 0) {
					Log (nameof (GeoTiffToMap), $"Failed to execute: {script} {args}");
				}
			}

			String tempdir = CreateTemporaryDirectory (Name, globalstart);
			CopyStats stats = new CopyStats ();
			DateTime basetime = DateTime.UtcNow;
			try {
				DateTime start = DateTime.UtcNow;

				ProjectExporter.GeoTiffDirectoryInfo geotiffInfo = exporter.GeoTiffDirectory;
				if (geotiffInfo != null) {
					// The merge runs inside the GeoTIFF directory with quoted base names in sorted
					// order. With gdal_merge, later inputs cover earlier ones where they overlap,
					// so name order decides which image shows.
					List<String> tiff_basenames = geotiffInfo.Files.Select (Path.GetFileName).ToList ();
					tiff_basenames.Sort ();

					Server?.LogProjectActivity (this, "Changing ExtraSamples to alpha channels", ProjectState.RUNNING);
					for (int i = 0; i < geotiffInfo.Files.Count; ++i) {
						RunPython (tempdir, "gdal_edit.py", $"-colorinterp_4 alpha \"{Path.GetFullPath (geotiffInfo.Files[i])}\"");
					}

					Server?.LogProjectActivity (this, "Merging all GeoTiffs", ProjectState.RUNNING);
					String source_geotiffs = String.Join (" ", tiff_basenames.Select (basename => $"\"{basename}\""));
					String map_tif_filename = "map.tif";
					String map_tif_filepath = Path.Combine (tempdir, map_tif_filename);
					RunPython (geotiffInfo.Directory, "gdal_merge.py", $"-o \"{map_tif_filepath}\" {source_geotiffs}");

					// Merging does not add alpha channel, thus make this new tif semitransparent as well. Does not work otherwise.
					RunPython (tempdir, "gdal_edit.py", $"-colorinterp_4 alpha \"{map_tif_filename}\"");

					DateTime end0 = DateTime.UtcNow;
					TimeSpan duration2 = end0.Subtract (basetime);
					Log (nameof (GeoTiffToMap), Invariant ($"Merged in {duration2.TotalSeconds:F1} seconds."));

					Server?.LogProjectActivity (this, "Creating tiles", ProjectState.RUNNING);

					String targetEpsg = TransformFactory.ToEpsg (CoordinateSystem);
					// The output "." is the temporary directory, which is the working directory.
					// The zoom folders therefore sit beside map.tif, where CopyXyzTilesOver finds
					// them as its top-level directories.
					RunPython (tempdir, "gdal2tiles.py", $"--xyz --processes=4 -z 2-22 --s_srs {targetEpsg} {map_tif_filename} .");

					DateTime end = DateTime.UtcNow;
					{
						TimeSpan duration = end.Subtract (end0);
						Log (nameof (GeoTiffToMap), Invariant ($"Created tiles in {duration.TotalSeconds:F1} seconds."));
					}

					{
						// Transparent tiles are removed before copying, so the tracker sees them
						// as not written and may delete older tiles at those places.
						IEnumerable<String> pngs = Directory.EnumerateFiles (tempdir, "*.png", SearchOption.AllDirectories);
						Int32 deleted = 0;
						foreach (String png in pngs) {
							if (IsTileBitmapFileEmpty (png)) {
								deleted++;
								File.Delete (png);
							}
						}
						start = DateTime.UtcNow;
						TimeSpan duration3 = start.Subtract (end);
						Log (nameof (GeoTiffToMap), Invariant ($"Deleted {deleted} empty tiles in {duration3.TotalSeconds:F1} seconds."));
					}
				}

				// Runs even without a GeoTIFF directory; the temporary directory then has no zoom
				// folders, so nothing is copied or deleted and only the upload queue is flushed.
				CopyXyzTilesOver (exporter, TransformFactory.Create (CoordinateSystem), tempdir, BASE_GEOTIFF_DIRECTORY, ".png", nameof (GeoTiffToMap), stats);
				DateTime end2 = DateTime.UtcNow;
				{
					TimeSpan duration = end2.Subtract (start);
					Log (nameof (GeoTiffToMap), Invariant ($"Copied tiles in in {duration.TotalSeconds:F1} seconds."));
				}
			} finally {
				Directory.Delete (tempdir, true);
			}
			DateTime globalend = DateTime.UtcNow;
			TimeSpan globalduration = globalend.Subtract (basetime);
			Log (nameof (GeoTiffToMap), Invariant ($"Exported geotiff map in {stats.Tiles} tiles, total {stats.Bytes} bytes in {globalduration.TotalSeconds:F1} seconds."));
		}

		/// <summary>
		/// Loads every non-empty .cgp file and writes all of them, converted to Web Mercator, as
		/// one Task_ALL.geojson in WebDirectory. When there are none, an existing file is removed.
		/// </summary>
		public void TasksToMap (ProjectExporter exporter, String timestampText)
		{
			DateTime started = DateTime.Now;
			var taskFiles = new List<TaskFile> ();
			StringBuilder cgps = new StringBuilder ();
			foreach (U.FileInfo fullpath_cgp in exporter.CgpFiles) {
				if (fullpath_cgp.Length > 0) {
					taskFiles.Add (TaskFile.LoadFromFile (fullpath_cgp.FullPath));
					if (cgps.Length > 0) {
						cgps.Append (", ");
					}
					cgps.Append (fullpath_cgp.Name);
				}
			}
			String filepath_taskAll = Path.Combine (WebDirectory, FILENAME_TASK_ALL);
			if (taskFiles.Count > 0) {
				ITransform coordinateSystem = TransformFactory.Create (CoordinateSystem);
				var geotransform_webmercator = new WebMercator ();
				Func<Point, Point> local_to_webmercator = (Point pt) => geotransform_webmercator.GpsToLocal (coordinateSystem.LocalToGps (pt));
				String geojson = TaskFile.ToGeoJson (taskFiles, local_to_webmercator);
				File.WriteAllText (filepath_taskAll, geojson);
			} else if (File.Exists (filepath_taskAll)) {
				File.Delete (filepath_taskAll);
			}

			DateTime end = DateTime.Now;
			TimeSpan duration = end.Subtract (started);
			Log ("Tasks", Invariant ($"Exported {cgps} in {duration.TotalSeconds:F1} seconds."));
		}

		/// <summary>
		/// Decides which parts of the map need rebuilding and runs them in this order: vector map,
		/// DTM, tasks, GeoTIFF. Returns false when nothing is flagged and true after a run. An
		/// exception is reported as an ERROR activity and rethrown.
		/// </summary>
		public Boolean ExportMapIfNecessary (DateTime now, Boolean forceExport)
		{
			ProjectExporter exporter = ProjectExporter.ScanDirectory (Server, LogServerOnly, SourceDirectory, IsPartialUpdate, ZipCache);
			// The delete-area file is read only on a forced export.
			if (forceExport && exporter.DeleteAreaFile != null) {
				try {
					exporter.DeleteAreaFileListLoaded = DtmEx.Document.AutoLoadAreaBoundingRectangles (exporter.DeleteAreaFile.FullPath);
					Log ("Export", $"Loaded area DELETE file {exporter.DeleteAreaFile.FullPath}");
				} catch (Exception e) {
					Log ("Export", $"Cannot load area bounding rectangles from {exporter.DeleteAreaFile.FullPath} because {Utils.InnermostMessage (e)}");
				}
			}

			// The non-short-circuit | evaluates both sides. With no LastUpdated or with a forced
			// export, every flag starts true, IsAny holds and the comparisons are skipped;
			// LastUpdated.Value is therefore read only when it has a value.
			var c = ChangedComponents.Create (LastUpdated == null | forceExport);
			if (!c.IsAny) {
				DateTime lastUpdated = LastUpdated.Value;

				ProjectExporter oldExporter = LastExporter;

				// The timestamp checks compare lastUpdated with the current scan. Common stands
				// for the task work area, which both the DXF and DTM exports clip to.
				c.Common = ProjectExporter.IsOlderThan (lastUpdated, exporter.TaskWorkarea);
				c.Dxf = !IsDxfProcessingDisabled && ProjectExporter.IsOlderThan (lastUpdated, exporter.DxfFiles);
				c.IsDxfDisabled = IsDxfProcessingDisabled;
				if (IsPartialUpdate) {
					c.Dtm = ProjectExporter.IsOlderThan (lastUpdated, exporter.DtmFiles)
						|| ProjectExporter.IsOlderThan (lastUpdated, exporter.ColFile) || ProjectExporter.IsOlderThan (lastUpdated, exporter.HistoryFile);
					if (oldExporter == null) {
						// Last export was quit before completing the loop, try to figure out what is the situation
						String partialUpdate = (LastPartialUpdate ?? "").Trim ();
						c.Dtm = c.Dtm || partialUpdate != PartialUpdateScan.ToString (exporter.PartialZipLastIndex);
					}
				} else {
					c.Dtm = ProjectExporter.IsOlderThan (lastUpdated, exporter.DtmFiles)
						|| ProjectExporter.IsOlderThan (lastUpdated, exporter.ColFile) || ProjectExporter.IsOlderThan (lastUpdated, exporter.HistoryFile)
						|| ProjectExporter.IsOlderThan (lastUpdated, exporter.ZipLastFile) && (oldExporter == null || !U.FileInfo.IsEqualTo (oldExporter.ZipLastFile, exporter.ZipLastFile));
				}
				c.Tasks = ProjectExporter.IsOlderThan (lastUpdated, exporter.CgpFiles) || ProjectExporter.IsOlderThan (lastUpdated, exporter.TasksFile);
				// Comparing with the previous scan also catches files that were replaced or
				// removed, even when no file is newer than lastUpdated.
				if (LastExporter != null) {
					c.Common = c.Common || LastExporter.TaskWorkarea != exporter.TaskWorkarea;
					c.Dxf = !IsDxfProcessingDisabled && (c.Dxf || !U.FileInfo.IsEqualTo (LastExporter.DxfFiles, exporter.DxfFiles));
					if (IsPartialUpdate) {
						String newPartialUpdate = PartialUpdateScan.ToString (exporter.PartialZipLastIndex);
						String oldPartialUpdate = PartialUpdateScan.ToString (oldExporter.PartialZipLastIndex);
						c.Dtm = c.Dtm || !U.FileInfo.IsEqualTo (LastExporter.DtmFiles, exporter.DtmFiles)
							|| LastExporter.ColFile != exporter.ColFile || LastExporter.HistoryFile != exporter.HistoryFile
							|| newPartialUpdate != oldPartialUpdate;
					} else {
						c.Dtm = c.Dtm || !U.FileInfo.IsEqualTo (LastExporter.DtmFiles, exporter.DtmFiles)
							|| LastExporter.ColFile != exporter.ColFile || LastExporter.HistoryFile != exporter.HistoryFile
							|| !U.FileInfo.IsEqualTo (LastExporter.ZipLastFile, exporter.ZipLastFile);
					}
					c.Tasks = c.Tasks || !U.FileInfo.IsEqualTo (LastExporter.CgpFiles, exporter.CgpFiles);
				}
				c.GeoTiff = ProjectExporter.IsOlderThan (lastUpdated, exporter.GeoTiffDirectory);
			}
			if (!c.IsAny) {
				return false;
			}

			Exception failure = null;
			string components = $"dxf:{c.DxfEffective} dtm:{c.DtmEffective} tasks:{c.TasksEffective} geotiff:{c.GeoTiffEffective}";
			try {
				Server?.LogProjectActivity (this, "Start", ProjectState.START);

				string timestampText = MapServerViewModel.CreateIsoTimestamp (now);
				Log ("Export", $"Project: {Name} {components}");

				if (c.DxfEffective && !IsDxfProcessingDisabled) {
					ToVectorMap (exporter, timestampText);
				}

				if (c.DtmEffective) {
					ToMap (exporter, timestampText, forceExport);
				}

				if (c.Tasks) {
					TasksToMap (exporter, timestampText);
				}

				if (c.GeoTiffEffective) {
					GeoTiffToMap (exporter, timestampText, forceExport);
				}

				// Only a run that finished every part becomes the reference for the next
				// comparison.
				LastExporter = exporter;
			} catch (Exception ex) {
				failure = ex;
				Server?.LogProjectActivity (this, Utils.InnermostMessage (ex), ProjectState.ERROR);
				// The finally block logs the duration in both cases, but posts SUCCESS only when
				// no exception was caught.
				throw;
			} finally {
				DateTime end = DateTime.Now;
				double duration = end.Subtract (now).TotalSeconds;
				Server?.Log ("Export", Invariant ($"Finished in {duration:F1} seconds"));
				if (failure == null) {
					Server?.LogProjectActivity (this, Invariant ($"Exported {components} time:{duration:F1} seconds"), ProjectState.SUCCESS);
				}
			}
			return true;
		}

		/// <summary>
		/// Records which parts of the project changed since the last export; Create(true) marks
		/// them all.
		/// </summary>
		internal struct ChangedComponents
		{
			public Boolean Common;
			public Boolean Dxf;
			public Boolean IsDxfDisabled;
			public Boolean Dtm;
			public Boolean Tasks;
			public Boolean GeoTiff;

			public static ChangedComponents Create (Boolean val)
			{
				return new ChangedComponents {
					Common = val,
					Dxf = val,
					Dtm = val,
					Tasks = val,
					GeoTiff = val,
				};
			}
			public static ChangedComponents Create (Boolean common, Boolean dxf, Boolean dtm, Boolean tasks, Boolean geotiff)
			{
				return new ChangedComponents {
					Common = common,
					Dxf = dxf,
					Dtm = dtm,
					Tasks = tasks,
					GeoTiff = geotiff,
				};
			}

			/// <summary>
			/// A work-area change (Common) also forces DXF and DTM output, since both are clipped
			/// to the work area. DXF stays off while processing is disabled.
			/// </summary>
			public Boolean DxfEffective => !IsDxfDisabled && (Dxf || Common);
			public Boolean DtmEffective => Dtm || Common;
			public Boolean TasksEffective => Tasks;
			public Boolean GeoTiffEffective => GeoTiff;
			public Boolean IsAny => Dxf || Dtm || Tasks || Common;
		}

		/// <summary>
		/// A full forced rebuild of the vector map and DTM tiles, using the given scan, the last
		/// one or a fresh scan, in that order. On success it sets LastUpdated and sets Message to
		/// "OK". On failure Message holds the error and the exception is rethrown.
		/// </summary>
		private void Convert (MapServerViewModel viewModel, ProjectExporter new_exporter)
		{
			try {
				string timestampText = MapServerViewModel.CreateIsoTimestamp (DateTime.Now);

				ProjectExporter exporter = new_exporter ?? LastExporter ?? ProjectExporter.ScanDirectory (viewModel, LogServerOnly, SourceDirectory, IsPartialUpdate, ZipCache);
				ToVectorMap (exporter, timestampText);
				ToMap (exporter, timestampText, true);
				if (new_exporter != null) {
					LastExporter = new_exporter;
				}

				LastUpdated = DateTime.Now;
				Message = "OK";
			} catch (Exception e) {
				Message = e.Message;
				throw;
			}
		}

		public void Convert (MapServerViewModel viewModel)
		{
			ProjectExporter exporter = ProjectExporter.ScanDirectory (viewModel, LogServerOnly, SourceDirectory, IsPartialUpdate, ZipCache);

			Convert (viewModel, exporter);
		}

		/// <summary>
		/// Reads back every depth tile of one zoom from the work directory's DTM tree and writes
		/// all their points as 3D GeoJSON points, with the depth as altitude. Point coordinates are
		/// treated as Web Mercator metres and turned into GPS; GeoJSON Position takes latitude
		/// first, hence Y before X.
		/// </summary>
		public void ExportDepthsGeojson (String filename, Int32 zoomLevel)
		{
			String directoryRoot = Path.Combine (MyWorkDirectory, DEPTHMAP_DIRECTORY);
			ITransform coordinateTransform = TransformFactory.Create (CoordinateSystem);
			WebMercator geoTransform = WebMercator.Create ();

			IEnumerable<String> directoryX = Directory.EnumerateDirectories (Path.Combine (directoryRoot,
				InvariantCultureUtils.IntToString (zoomLevel)
			));
			var features = new List<Feature> ();
			foreach (String path in directoryX) {
				Int32 xIndex = InvariantCultureUtils.ParseInt (Path.GetFileName (path));

				IEnumerable<String> directoryY = Directory.EnumerateFiles (path, $"*{FILE_EXTENSION_VECTORTILE}");
				foreach (String filepath in directoryY) {
					Int32 yIndex = InvariantCultureUtils.ParseInt (Path.GetFileNameWithoutExtension (filepath));

					var points = DepthPoint.Load (directoryRoot, zoomLevel, new System.Drawing.Point (xIndex, yIndex),
					"");
					foreach (var kv in points) {
						// kv.Key is filename postfix for color table
						foreach (var each in kv.Value) {
							Point local = each.Point;
							Point latlon = geoTransform.LocalToGps (local);

							var feature = new Feature(
								new GeoJSON.Net.Geometry.Point (
									new Position (latlon.Y, latlon.X, each.Depth)
								)
							);
							features.Add (feature);
						}
					}
				}
			}
			String str = JsonConvert.SerializeObject (new FeatureCollection (features), Formatting.Indented);
			File.WriteAllText (filename, str);
		}

		/// <summary>
		/// Gives local time, then the location with one decimal: a point at (1234.56, 789.01)
		/// logged at 08:05 local time gives "yyyy-MM-dd 08:05 1234.6 789.0", with its date in place
		/// of the pattern.
		/// </summary>
		static string PrefixOf (VesselTrackPoint pt)
		{
			var timestamp = pt.TimestampUtc;
			DateTime ltime = timestamp.ToLocalTime ();
			String prefix = Invariant ($"{ltime.Year:d4}-{ltime.Month:d2}-{ltime.Day:d2} {ltime.Hour:d2}:{ltime.Minute:d2} {pt.Location.X:F1} {pt.Location.Y:F1}");
			return prefix;
		}

		/// <summary>
		/// Gives whole days, then hours and minutes with two digits each: 1 day 2 hours 5 minutes
		/// gives "1d02h05m".
		/// </summary>
		static string StringOf (TimeSpan ts)
		{
			return $"{ts.Days}d{ts.Hours:d2}h{ts.Minutes:d2}m";
		}

		/// <summary>
		/// Merges the vessel's timestamped partial ZIP files from History_&lt;vessel&gt; into
		/// VesselTrack_&lt;vessel&gt;.dtm. It then walks the vessel's logged positions and writes
		/// VesselTrack_&lt;vessel&gt;.txt with WORK BEGIN and WORK END lines, each giving the depth
		/// from the merged DTM at that spot. A file that cannot be loaded is logged and skipped.
		/// With fewer than two positions the method throws after the header is written.
		/// </summary>
		public void ExportVesselTrack (string vesselName, string outputDirectory)
		{
			string DepthTextOf (DtmEx.Document doc, Point location)
			{
				string result = "MISSING";
				if (doc == null) {
					return result;
				}
				double depth = doc.GetDepthAt (location);
				if (double.IsNaN (depth)) {
					return result;
				}
				return InvariantCultureUtils.FloatToString (depth, "F2");
			}

			void ReportBeginWork (StreamWriter sw, DtmEx.Document doc, VesselTrackPoint point, VesselTrackPoint begin_point)
			{
				double traveled = point.Location.DistanceOf (begin_point.Location);
				string depth = DepthTextOf (doc, point.Location);

				sw.WriteLine (Invariant ($"{PrefixOf (point)} WORK BEGIN DEPTH {depth} DISTANCE {traveled:F1}m (travelled)"));
			}

			void ReportEndWork (StreamWriter sw, DtmEx.Document doc, VesselTrackPoint point, VesselTrackPoint begin_point)
			{
				var timestamp_diff = point.TimestampUtc.Subtract (begin_point.TimestampUtc);
				double traveled = point.Location.DistanceOf (begin_point.Location);
				string depth = DepthTextOf (doc, point.Location);

				sw.WriteLine (Invariant ($"{PrefixOf (point)} WORK END DEPTH {depth} DISTANCE {traveled:F1}m (worked) TOTAL {StringOf (timestamp_diff)}"));
			}

			const double MAX_SPEED_KNOTS = 0.2;

			string partialZipRootDirectory = Path.Combine (Path.Combine (SourceDirectory, MapProject.DIRECTORYPREFIX_HISTORY + vesselName), PartialUpdateScan.PARTIALZIP_DIRECTORY);
			List<string> periodDirectories = null;
			if (Directory.Exists (partialZipRootDirectory)) {
				periodDirectories = Directory.EnumerateDirectories (partialZipRootDirectory).ToList ();
			} else {
				periodDirectories = new List<string> ();
			}
			var dtmPathnames = new List<string> ();
			foreach (string periodDirectory in periodDirectories) {
				foreach (var filepath in Directory.EnumerateFiles (periodDirectory, "*.zip")) {
					string filename = Path.GetFileNameWithoutExtension (filepath);
					// Keeps only files whose names contain the vessel name, do not start with
					// PARTIAL_PREFIX_FIRST, and for which FileName.ExtractTimestamp returns
					// something shorter than the name.
					if (!filename.Contains (vesselName) || filename.StartsWith (PartialUpdateScan.PARTIAL_PREFIX_FIRST, StringComparison.InvariantCultureIgnoreCase)
						|| FileName.ExtractTimestamp (filename).Length == filename.Length) {
						continue;
					}
					dtmPathnames.Add (filepath);
				}
			}
			dtmPathnames.Sort (FileName.CompareTimestamps);
			DtmEx.DocumentSettings settings = null;
			if (dtmPathnames.Count > 0) {
				// Settings come from the first file that loads. Defaults are used when none does,
				// which also covers an empty list.
				for (int index = 0; index < dtmPathnames.Count && settings == null; index++) {
					// First DTM might be corrupt, try second one      
					string filepath = dtmPathnames[index];
					try {
						settings = DtmEx.DocumentSettings.LoadFromFirstEntryInZip (filepath);
						Log (LOG_VESSELTRACK, $"Loaded DTM settings from {filepath}");
					} catch (Exception e) {
						LogException (LOG_VESSELTRACK, $"Cannot load {filepath}", e);
						// Try the next
					}
				}
			}
			if (settings == null) {
				settings = Json.U.CreateWithDefaults<DtmEx.DocumentSettings> ();
			}

			using (DtmEx.Document doc = new DtmEx.Document (Path.Combine (outputDirectory, $"VesselTrack_{vesselName}.dtm"), DtmEx.DocumentMode.WRITEONLY, settings)) {
				if (dtmPathnames.Count > 0) {
					for (int index = 0; index < dtmPathnames.Count; index++) {
						string filepath = dtmPathnames[index];
						try {
							using (DtmEx.Document each = DtmEx.Document.AutoLoadReadOnly (filepath)) {
								Log (LOG_VESSELTRACK, $"Loaded file {filepath}");
								// DEEPEST is passed as the add option for every file, in timestamp
								// order.
								doc.AddDocument (each, DtmEx.AddOptions.DEEPEST);
							}
						} catch (Exception e) {
							LogException (LOG_VESSELTRACK, $"Cannot load {filepath}", e);
						}
					}
					doc.Flush ();
				}

				ITransform coordinateTransform = TransformFactory.Create (CoordinateSystem);
				DateTime startTime = DateTime.UtcNow;
				String vesselLogDir = Vessel.GetVesselLogDirectory (this, vesselName);
				// The log is thinned with SparsePoints(10000) before the walk.
				IEnumerable<VesselTrackPoint> points = VesselTrackPoint.ScanDirectory (vesselLogDir, coordinateTransform, Log).SparsePoints (10000);

				using (StreamWriter sw = new StreamWriter (Path.Combine (outputDirectory, $"VesselTrack_{vesselName}.txt"))) {
					sw.WriteLine ($"Project: {Name}");
					sw.WriteLine ($"Vessel:  {vesselName}");
					sw.WriteLine (Invariant ($"Maximum speed: {MAX_SPEED_KNOTS} knots"));

					int cur_idx = 0;
					VesselTrackPoint prev_point = default;
					VesselTrackPoint begin_point = default;
					VesselTrackPoint end_point = default;

					int vessel_stop_counter = 0;
					// The first point sets up the state; the second reports WORK BEGIN at the
					// first point when the speed between them is under 3 knots. After that, a step
					// at or above MAX_SPEED_KNOTS reports WORK END at the previous point if no
					// countdown is running, and restarts a countdown of 3. Slow steps count it
					// down: the first stores end_point, and the third reports WORK BEGIN and makes
					// end_point the new begin_point. Example: speeds 1.0, 0.1, 0.1, 0.1 give END,
					// then BEGIN at the third slow point.
					foreach (VesselTrackPoint curr_point in points) {
						cur_idx++;
						switch (cur_idx) {
						case 1:
							prev_point = curr_point;
							begin_point = curr_point;
							end_point = curr_point;
							continue;
						case 2:
							if (curr_point.SpeedKnotsOf (prev_point) < 3) {
								ReportBeginWork (sw, doc, prev_point, begin_point);
							}
							continue;
						}


						if (curr_point.SpeedKnotsOf (prev_point) < MAX_SPEED_KNOTS) {
							// Was the end of a period of movement?
							if (vessel_stop_counter > 0) {
								if (vessel_stop_counter == 3) {
									end_point = curr_point;
								}
								vessel_stop_counter--;
								if (vessel_stop_counter == 0) {
									ReportBeginWork (sw, doc, curr_point, begin_point);
									begin_point = end_point;
								}
							}
						} else {
							// Is the end of a stop period?
							if (vessel_stop_counter == 0) {
								ReportEndWork (sw, doc, prev_point, begin_point);
							}
							vessel_stop_counter = 3;
						}

						prev_point = curr_point;
					}
					// With fewer than two points the header stays in the file and the method
					// throws.
					if (cur_idx < 2) {
						throw new ApplicationException ($"Directory {vesselLogDir} contains too few points.");
					}

					// Closes an open work period with a final WORK END, unless a countdown is
					// still running.
					if (vessel_stop_counter == 0) {
						ReportEndWork (sw, doc, prev_point, begin_point);
					}
					DateTime now = DateTime.UtcNow;
					sw.WriteLine (Invariant ($"Got {cur_idx} points in {now.Subtract (startTime).TotalSeconds:F1} seconds."));
				}
			}
		}

		/// <summary>
		/// Halves the calendar week with integer division, so weeks 10 and 11 share bucket 5 and
		/// each DXF file covers at most two calendar weeks.
		/// </summary>
		private static int CalendarWeek2 (DateTime dt)
		{
			return Time.CalenderWeek (dt) / 2;
		}

		private static String ShortStringOfDate (DateTime dt)
		{
			return $"{dt.Year:D4}_{dt.Month:D2}_{dt.Day:D2}";
		}

		/// <summary>
		/// Buffers the points of one two-week bucket, together with the indices where new lines
		/// begin. It writes them as one DXF file when the bucket changes or when FlushFile is
		/// called.
		/// </summary>
		private class DxfExporter
		{
			private readonly String _OutputDirectory;
			private readonly String _VesselName;
			private readonly String _Suffix;
			private readonly Action<String, String> _Log;

			private readonly List<VesselTrackPoint> _Points = new List<VesselTrackPoint> ();
			private readonly List<int> _LineStartIndices = new List<int> ();
			private Int32 _PointsCw = -1; // CalendarWeek

			public DxfExporter (string outputDirectory, string vesselName, string suffix, Action<String, String> log)
			{
				_OutputDirectory = outputDirectory;
				_VesselName = vesselName;
				_Suffix = suffix;
				_Log = log;
			}

			/// <summary>
			/// Calendar weeks are taken in local time. A point from another bucket first flushes
			/// the buffered bucket to its file and then starts a new one.
			/// </summary>
			public void AddPoint (VesselTrackPoint point)
			{
				int cw = CalendarWeek2 (point.TimestampUtc.ToLocalTime ());

				if (_Points.Count == 0) {
					_Points.Add (point);
					_PointsCw = cw;
					return;
				}
				if (_PointsCw != cw) {
					FlushFile ();
					_Points.Add (point);
					_PointsCw = cw;
					return;
				}
				_Points.Add (point);
			}

			/// <summary>
			/// Records the current point count as the start of the next line; a repeated call with
			/// no points added in between adds nothing.
			/// </summary>
			public void FlushLine ()
			{
				if (_LineStartIndices.Count > 0 && _LineStartIndices.Last () == _Points.Count) {
					return;
				}
				_LineStartIndices.Add (_Points.Count);
			}

			public void FlushFile ()
			{
				// Splits a range into polylines of at most 1000 vertices or about 25 000 units of
				// travelled length. Each new polyline starts at the last vertex of the previous
				// one, so the track stays connected. An empty range adds nothing.
				void PointsToDxf (DxfDocument dxf, netDxf.Tables.Layer layer, Int32 startIndex, Int32 endIndex)
				{
					if (startIndex == endIndex) {
						return;
					}

					List<LwPolylineVertex> vertices = new List<LwPolylineVertex> ();
					double distance = 0;
					for (int i = startIndex; i < endIndex; i++) {
						var point = _Points[i];
						LwPolylineVertex vertex = new LwPolylineVertex (point.Location.X, point.Location.Y);
						if (vertices.Count == 0) {
							vertices.Add (vertex);
							distance = 0;
							continue;
						}

						var prev = _Points[i - 1].Location;
						var delta = point.Location.DistanceOf (prev);

						distance += delta;
						vertices.Add (vertex);
						if (distance >= 25000 || vertices.Count >= 1000) {
							dxf.AddEntity (new LwPolyline (vertices, false) {
								Layer = layer
							});
							vertices = new List<LwPolylineVertex> ();
							vertices.Add (new LwPolylineVertex (point.Location.X, point.Location.Y));
							distance = 0;
						}
					}
					if (vertices.Count > 0) {
						dxf.AddEntity (new LwPolyline (vertices, false) {
							Layer = layer,
						});
					}
				}

				// Nothing is written for an empty buffer, but the state is reset in either case.
				if (_Points.Count > 0) {
					DxfDocument dxf = new DxfDocument ();
					netDxf.Tables.Layer layer = new netDxf.Tables.Layer ("Track") {
						Linetype = netDxf.Tables.Linetype.Continuous,
					};
					Int32 start = 0;
					for (Int32 i = 0, c = _LineStartIndices.Count; i < c; ++i) {
						int end_at = _LineStartIndices[i];
						PointsToDxf (dxf, layer, start, end_at);
						start = end_at;
					}
					PointsToDxf (dxf, layer, start, _Points.Count);

					DateTime start2 = _Points.First ().TimestampUtc.ToLocalTime ();
					DateTime end2 = _Points.Last ().TimestampUtc.ToLocalTime ();
					// The file name carries the local dates of the first and last points as
					// yyyy_MM_dd, followed by the suffix.
					var filename = Path.Combine (_OutputDirectory, $"{_VesselName}__{ShortStringOfDate (start2)}__{ShortStringOfDate (end2)}{_Suffix}.dxf");
					dxf.Save (filename);
					_Log ("Export", $"{filename} points {_Points.Count}");
				}
				_PointsCw = -1;
				_Points.Clear ();
				_LineStartIndices.Clear ();
			}
		}

		/// <summary>
		/// Splits the vessel log into runs and classifies each point of a run as work or transfer
		/// by its speed. It feeds the points to two DxfExporter objects, one for work and one
		/// writing "_Transfer" files. Without a positive transferSpeedKnots every point counts as
		/// work. Runs of a single point are counted and not exported.
		/// </summary>
		public void ExportVesselTrackAsDxf (String vesselName, String outputDirectory, double transferSpeedKnots = -1)
		{
			bool is_transfer_speed_valid = transferSpeedKnots > 0;
			// start: new datafile which starts and ends to a cw
			// cw: new dxf which is many segments
			// segment: many lines along a speed
			ITransform coordinateTransform = TransformFactory.Create (CoordinateSystem);
			String vesselLogDir = Vessel.GetVesselLogDirectory (this, vesselName);
			IEnumerable<VesselTrackPoint> points = VesselTrackPoint.ScanDirectory (vesselLogDir, coordinateTransform, Log).SparsePoints (30000);

			List<VesselTrackPoint> points2 = new List<VesselTrackPoint> ();


			var dxf_work = new DxfExporter (outputDirectory, vesselName, "", Log);
			var dxf_transfer = new DxfExporter (outputDirectory, vesselName, "_Transfer", Log);

			Int32 one_point_line_count = 0;
			double max_speed_knots = 0;
			Int32 work_points_count = 0;
			Int32 transfer_points_count = 0;
			// Processes the buffered run; at least two points are needed to measure a speed.
			void ProcessPointsIfAny ()
			{
				// Add in speeds
				if (points2.Count < 2) {
					one_point_line_count++;
					return;
				}

				List<Double> speeds_knots = new List<double> (points2.Count);

				speeds_knots.Add (0);
				List<Boolean> is_work = new List<Boolean> (points2.Count);
				is_work.Add (false);
				for (int i = 1; i < points2.Count; i++) {
					var speed = points2[i].SpeedKnotsOf (points2[i - 1]);
					speeds_knots.Add (speed);
					if (speed > max_speed_knots) {
						max_speed_knots = speed;
					}
					Boolean is_in_work = !is_transfer_speed_valid || speed < transferSpeedKnots;
					is_work.Add (is_in_work);
				}
				// The first point has no predecessor, so it copies the second point's speed and
				// class.
				speeds_knots[0] = speeds_knots[1];
				is_work[0] = is_work[1];

				// Segment based on work or travel
				Boolean was_work = is_work[0];
				for (Int32 i = 0; i < points2.Count; i++) {
					Boolean now_work = is_work[i];
					// A change of class ends the current line in both exporters, so a line never
					// bridges a work stretch and a transfer stretch.
					if (now_work != was_work) {
						dxf_work.FlushLine ();
						dxf_transfer.FlushLine ();
					}
					if (now_work) {
						dxf_work.AddPoint (points2[i]);
						work_points_count++;
					} else {
						dxf_transfer.AddPoint (points2[i]);
						transfer_points_count++;
					}
					was_work = is_work[i];
				}
			}
			foreach (VesselTrackPoint point in points) {
				// Drops points within 1000 units of the local origin before any distance or time
				// check.
				double seek_base = Math.Sqrt (point.Location.X * point.Location.X + point.Location.Y * point.Location.Y);
				if (seek_base < 1000) {
					continue;
				}

				if (points2.Count == 0) {
					points2.Add (point);
					continue;
				}

				var distance = point.Location.DistanceOf (points2.Last ().Location);
				var timestamp_diff = point.TimestampUtc.Subtract (points2.Last ().TimestampUtc);
				// The finished run is processed before the buffer is cleared, and both exporters
				// end their current line so the next run does not continue it.
				if (distance > 10000 || timestamp_diff.TotalMilliseconds > 300000) { // new run after 10 km or 5 minutes
					ProcessPointsIfAny ();
					dxf_work.FlushLine ();
					dxf_transfer.FlushLine ();
					points2.Clear ();
				}

				points2.Add (point);
			}
			ProcessPointsIfAny ();
			dxf_work.FlushFile ();
			dxf_transfer.FlushFile ();
			Log ("Export", Invariant ($"Stats for vessel {vesselName}: max_speed {max_speed_knots:F1} knots, work {work_points_count} points, transfer {transfer_points_count} points, single-point line count {one_point_line_count}"));
		}

		/// <summary>
		/// Deletes the work-directory copies of the vector, DTM and GeoTIFF tile trees; the map
		/// directory is not touched. Returns a message when no boundary file is set. Otherwise it
		/// loads the boundary task, converts its points to GPS and Web Mercator, computes tile
		/// positions for zooms from MAX_LEVEL_OF_DETAIL down to ClearTilesCacheMinimumZoom, and
		/// returns an empty string.
		/// </summary>
		public String ClearCacheAndTiles ()
		{
			void DeleteDirectoryIfPossible (String dirpath)
			{
				try {
					if (Directory.Exists (dirpath)) {
						Directory.Delete (dirpath, true);
					}
					Log (Name, $"Deleted {dirpath}");
				} catch (Exception e) {
					Log (Name, $"Cannot delete {dirpath} because {e.Message}");
				}
			}

			ITransform cs = CoordinateTransform;
			WebMercator geotransform_webmercator = WebMercator.Instance;

			// A failed deletion is logged and the next directory is still tried.
			// COLORMAP_DIRECTORY is the same "DTM" tree that holds the depth tiles, so those are
			// removed too.
			DeleteDirectoryIfPossible (Path.Combine (MyWorkDirectory, BASE_VECTORMAP_DIRECTORY));
			DeleteDirectoryIfPossible (Path.Combine (MyWorkDirectory, COLORMAP_DIRECTORY));
			DeleteDirectoryIfPossible (Path.Combine (MyWorkDirectory, BASE_GEOTIFF_DIRECTORY));

			String boundaryFile = ClearTilesCacheBoundaryFile;
			if (String.IsNullOrWhiteSpace (boundaryFile)) {
				return "Cache cleared, no boundary file given.";
			}

			var task = TaskFile.LoadFromFile (boundaryFile);
			Rect val = cs.LocalToGps (task.Bounds);
			geotransform_webmercator.GpsToLocal (val);
			Rect tileBoundingRect3857 = Rect.Empty;
			Rect tileBoundingRect4326 = Rect.Empty;
			for (int i = 0; i < task.Points.Count; i++) {
				Point local = task.Points[i];
				Point gps = cs.LocalToGps (local);
				Point webmercator = geotransform_webmercator.GpsToLocal (gps);

				tileBoundingRect3857.Union (webmercator);
				tileBoundingRect4326.Union (gps);
				TileSystem.PixelToTile (TileSystem.MetersToPixel (webmercator, MAX_LEVEL_OF_DETAIL));
				MVT.MetersToTile (webmercator, MAX_LEVEL_OF_DETAIL);
			}
			var task_tiles = geotransform_webmercator.GpsToLocal (tileBoundingRect4326);
			for (int zoomLevel = MAX_LEVEL_OF_DETAIL; zoomLevel >= ClearTilesCacheMinimumZoom; zoomLevel--) {
				MVT.MetersToTile (task_tiles.TopLeft, zoomLevel);
				MVT.MetersToTile (task_tiles.BottomRight, zoomLevel);
				TileSystem.PixelToTile (TileSystem.MetersToPixel (task_tiles.TopLeft, zoomLevel));
				TileSystem.PixelToTile (TileSystem.MetersToPixel (task_tiles.BottomRight, zoomLevel));
			}
			return String.Empty;
		}

		/// <summary>
		/// Removes the whole work directory, including project.ini and all local tile copies.
		/// </summary>
		internal void DeleteFromDisk ()
		{
			var towork = new DirectoryInfo (MyWorkDirectory);
			if (towork.Exists) {
				towork.Delete (true);
			}
		}

		/// <summary>
		/// Creates the work directory if needed and loads project.ini through LoadFileOrDefault. It
		/// then sets the values not taken from the file: the server, the work directory and the
		/// name.
		/// </summary>
		public static MapProject Load (MapServerViewModel mapServer, String projectWorkDirectory, String projectName)
		{
			Directory.CreateDirectory (projectWorkDirectory);
			String iniFile = Path.Combine (projectWorkDirectory, PROJECT_FILENAME);
			MapProject project = Json.U.LoadFileOrDefault<MapProject> (iniFile);
			project.Server = mapServer;
			project.MyWorkDirectory = projectWorkDirectory;
			project.Name = projectName;
			return project;
		}

		/// <summary>
		/// Writes the opt-in JSON properties to project.ini in the work directory.
		/// </summary>
		public void Store ()
		{
			String iniFile = Path.Combine (MyWorkDirectory, PROJECT_FILENAME);
			Json.U.StoreFileIfChanged (iniFile, this);
		}
	}
}
