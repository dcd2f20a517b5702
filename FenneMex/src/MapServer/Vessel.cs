/*
 * Tracks one vessel. Each position update refreshes LastPosition and, until the current window
 * ends, adds to a thinned list of track points. Once the window has passed, that list is exported
 * to the project as a DXF drawing and trimmed. Separately, Log buffers CSV lines in memory and
 * appends them to a daily file, either through the frontend uploader or locally. StartUp needs the
 * view model that Load sets; it rebuilds the track from recent daily files and exports once.
 */
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using Newtonsoft.Json;
using FenneMex.Internet;
using FenneMex.MapServer.Messages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace FenneMex.MapServer
{
  /// <summary>
  /// Only members marked JsonProperty are serialized, so Name, the view model, the work directory
  /// and all log and track state stay out of vessel.ini.
  /// </summary>
  [JsonObject(MemberSerialization.OptIn)]
  public class Vessel : PropertyChangedNotifier
  {
    /// <summary>
    /// Frontend path (local path without an uploader) of the daily log file that the buffered lines are appended to. It changes when
    /// the UTC day or the project changes.
    /// </summary>
    private string _LogfilePath;
    /// <summary>
    /// Project name the current file was opened for; when ProjectName differs, Log flushes and
    /// opens a new file.
    /// </summary>
    private string _LogfileProjectName;
    /// <summary>
    /// Lines waiting to be written; null after each flush until Log creates a new stream.
    /// </summary>
    private System.IO.MemoryStream _LogfileStream;
    /// <summary>
    /// Scratch array reused for encoding lines; it only grows, up to the longest line seen.
    /// </summary>
    private byte[] _LogfileBuffer;
    /// <summary>
    /// Cache for the Project property, looked up again when its name no longer matches ProjectName.
    /// </summary>
    private MapProject _Project;


    public string Name { get; set; }

    public const string VESSEL_FILENAME = "vessel.ini";
    public const string LOG_DIRECTORY = "Log";


    private string GetLogFilePath(string logDirectory, System.DateTime utcDate)
    {
      // Zero-padded UTC year, month and day plus .txt; invariant formatting keeps the name
      // independent of the current culture.
      return System.IO.Path.Combine(logDirectory,
        System.FormattableString.Invariant($"{utcDate.Year:D4}{utcDate.Month:D2}{utcDate.Day:D2}.txt"));
    }

    /// <summary>
    /// Thins the track: points at exactly 0,0 are dropped, the first point is taken, and later
    /// points only when IsDistant from the last point kept. The result tells whether p was added.
    /// </summary>
    private bool AppendPointIfNeeded(List<LogPoint> logPoints, LogPoint p)
    {
      if (p.LatitudeDeg == 0.0 && p.LongitudeDeg == 0.0)
        return false;

      if (logPoints.Count == 0)
      {
        logPoints.Add(p);
        return true;
      }
      else if (logPoints.Last().IsDistant(p))
      {
        logPoints.Add(p);
        return true;
      }
      return false;
    }



    /// <summary>
    /// Resolves the project by name through VM, so VM must be set; when no project matches, null is
    /// returned and the lookup repeats on every access.
    /// </summary>
    private MapProject Project
    {
      get
      {
        if ((_Project == null) || (_Project.Name != ProjectName))
        {
          _Project = VM.Projects.FirstOrDefault(mp => mp.Name == ProjectName);
        }
        return _Project;
      }
    }

    /// <summary>
    /// The caller's field is cleared before the checks, so a stream is never uploaded twice. With
    /// no path, the buffered lines are dropped; with no uploader they are appended to the local file.
    /// </summary>
    private static void FlushLogFileStreamIfAny(ref MemoryStream logfileStream, WebServerUploader uploader, string logfilePath)
    {
      var temp_stream = logfileStream;
      logfileStream = null;
      if ((temp_stream == null) || string.IsNullOrWhiteSpace(logfilePath))
        return;
      // Rewinds so the whole buffer, from its first line, is posted or copied.
      temp_stream.Seek(0, System.IO.SeekOrigin.Begin);
      if (uploader != null)
      {
        uploader.PostAppendFileRequest(logfilePath, temp_stream);
        return;
      }
      // Local fallback: the directory is created on demand and the file is appended to with shared
      // access, so LoadLogFile can read it at the same time.
      Directory.CreateDirectory(Path.GetDirectoryName(logfilePath));
      using (var file = U.FileUtils.NewFileStream(logfilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        temp_stream.CopyTo(file);
    }

    private void AppendLineToLogFileStream(string line)
    {
      // Each char is stored as one byte and the line ends with CR LF, so a 20-character line
      // writes 22 bytes. _LogfileStream must already exist, which Log ensures.
      int total_length = line.Length + 2;
      if ((_LogfileBuffer == null) || (_LogfileBuffer.Length < total_length))
        _LogfileBuffer = new byte[total_length];
      for (int i = 0; i < line.Length; ++i)
        _LogfileBuffer[i] = (byte)line[i];
      _LogfileBuffer[line.Length] = (byte)'\r';
      _LogfileBuffer[line.Length + 1] = (byte)'\n';
      _LogfileStream.Write(_LogfileBuffer, 0, line.Length + 2);
    }


    /// <summary>
    /// Deadline after which Log flushes the buffered lines; MaxValue until Log opens the first
    /// file.
    /// </summary>
    DateTime _LogfileFlushTimeUtc = DateTime.MaxValue;
    /// <summary>
    /// UTC time the current file was opened; MinValue makes the first Log call open a file.
    /// </summary>
    DateTime _LogfileStart = DateTime.MinValue;
    static TimeSpan FLUSH_INTERVAL = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Track point whose timestamp is in milliseconds, as StartUp's window arithmetic assumes.
    /// </summary>
    readonly struct LogPoint
    {
      public readonly long TimestampJS;
      public readonly double LatitudeDeg;
      public readonly double LongitudeDeg;

      static bool TryParseInt64(string s, int beginPos, int endPos, out long r)
      {
        // Parses s from beginPos up to endPos; an empty field fails without reaching the parser.
        if (beginPos >= endPos)
        {
          r = 0;
          return false;
        }
        return U.InvariantCultureUtils.TryParseInt64(s.Substring(beginPos, endPos - beginPos), out r);
      }

      static bool TryParseFloat64(string s, int beginPos, int endPos, out double r)
      {
        if (beginPos >= endPos)
        {
          r = 0;
          return false;
        }
        return U.InvariantCultureUtils.TryParseFloat(s.Substring(beginPos, endPos - beginPos), out r);
      }

      public LogPoint(long timestampJs, double latitudeDeg, double longitudeDeg)
      {
        TimestampJS = timestampJs;
        LatitudeDeg = latitudeDeg;
        LongitudeDeg = longitudeDeg;
      }

      /// <summary>
      /// Reads timestamp, latitude and longitude from the first three comma-separated fields. Lines
      /// with fewer than three commas or unparsable fields, such as the header lines Log writes,
      /// are skipped. A missing file yields nothing, and the file is only opened once enumeration
      /// begins.
      /// </summary>
      public static IEnumerable<LogPoint> LoadLogFile(string logfilepath)
      {
        if (!System.IO.File.Exists(logfilepath))
          yield break;
        using (var file_stream = U.FileUtils.NewFileStream(logfilepath,
          FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new System.IO.StreamReader(file_stream, Encoding.ASCII, true, 131072,
          leaveOpen: true))
        {
          while (!sr.EndOfStream)
          {
            string line = sr.ReadLine();
            int pos0 = line.IndexOf(',', 0);
            if (pos0 < 0)
              continue;
            int pos1 = line.IndexOf(',', pos0 + 1);
            if (pos1 < 0)
              continue;
            int pos2 = line.IndexOf(',', pos1 + 1);
            if (pos2 < 0)
              continue;
            if (TryParseInt64(line, 0, pos0, out long ts) &&
              TryParseFloat64(line, pos0 + 1, pos1, out double lat) &&
              TryParseFloat64(line, pos1 + 1, pos2, out double lon))
            {
              yield return new LogPoint(ts, lat, lon);
            }
          }
        }
        yield break;
      }

      internal bool IsDistant(LogPoint lp2)
      {
        // Points more than 30,000 ms (30 seconds) apart are always kept.
        if (System.Math.Abs(lp2.TimestampJS - TimestampJS) > 30_000)
          return true;

        const double DEG_TO_METER_LAT = 17697.222222222223;
        const double DEG_TO_METER_LON_AT_Y0 = 17697.222222222223;
        const double HALF_DEG_TO_RAD = System.Math.PI / 360.0;

        // Latitude and longitude differences are scaled, the longitude one also by a cosine of the
        // latitude, and a squared sum above 25 counts as distant. For example, a pure latitude
        // change of 0.001 degrees scales to about 17.7, whose square of about 313 is far above 25.
        double dup_meter = DEG_TO_METER_LAT * (lp2.LatitudeDeg - LatitudeDeg);
        double dleft_meter = DEG_TO_METER_LON_AT_Y0 * (lp2.LongitudeDeg - LongitudeDeg) * System.Math.Cos(LatitudeDeg * HALF_DEG_TO_RAD);
        if (dleft_meter * dleft_meter + dup_meter * dup_meter > 25)
          return true;
        return false;
      }
    }

    /// <summary>
    /// End of the current recording window: UpdateLastLocation records points until this time and
    /// exports once it has passed.
    /// </summary>
    System.DateTime _LogPointsEndUtc = System.DateTime.UtcNow;
    /// <summary>
    /// Track points in time order, thinned when added and trimmed from the head after each export.
    /// </summary>
    List<LogPoint> _LogPoints = new List<LogPoint>();

    /// <summary>
    /// Directory holding vessel.ini; set by Load and removed by DeleteFromDisk.
    /// </summary>
    internal string MyWorkDirectory { get; set; }


    /// <summary>
    /// Stores the newest position. Points are only added to the track before the window end, and
    /// as at startup only when AppendPointIfNeeded takes them; the first update after it triggers
    /// export and trimming, and that update's point is not recorded.
    /// </summary>
    internal void UpdateLastLocation(System.Windows.Point longlat, System.DateTime utcNow)
    {
      // The position object is created once and then updated in place, so every reference to
      // LastPosition sees the new values.
      VesselPosition vp = LastPosition;
      if (vp == null)
      {
        vp = new VesselPosition() { Name = Name };
        LastPosition = vp;
      }
      vp.Location = longlat;
      vp.TimestampNetUtc = (ulong)utcNow.Ticks;

      if (utcNow > _LogPointsEndUtc)
      {
        FlushLogPointsIfPossible(utcNow);
      }
      else
      {
        // longlat carries longitude in X and latitude in Y, so they are reordered here.
        var lp = new LogPoint(FenneMex.U.Time.ToJavascript(utcNow), longlat.Y, longlat.X);
        AppendPointIfNeeded(_LogPoints, lp);
      }
    }

    [DefaultValue("VESSEL")]
    [JsonProperty()]
    public string Prefix
    {
      get { return _Prefix; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _Prefix, value, "Prefix"); }
    }
    string _Prefix;
    

    [JsonProperty()]
    public ObservableCollection<VesselPart> Parts
    {
      get { return _Parts; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _Parts, value); }
    }
    ObservableCollection<VesselPart> _Parts;

    [DefaultValue(false)]
    [JsonProperty()]
    public bool IsPublic
    {
      get { return _IsPublic; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _IsPublic, value); }
    }
    bool _IsPublic;
    
    [JsonProperty()]
    public string ProjectName
    {
      get { return _ProjectName; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _ProjectName, value); }
    }
    string _ProjectName;

    [JsonProperty()]
    [DefaultValue(false)]
    public bool IsTrackAutoExportEnabled
    {
      get { return _IsTrackAutoExportEnabled; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _IsTrackAutoExportEnabled, value); }
    }
    bool _IsTrackAutoExportEnabled;

    [JsonProperty()]
    [DefaultValue("")]
    public string TrackAutoExportFilename
    {
      get { return _TrackAutoExportFilename; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _TrackAutoExportFilename, value); }
    }
    string _TrackAutoExportFilename;

    [JsonProperty()]
    [DefaultValue(20.0)]
    public double TrackAutoExportIntervalMinutes
    {
      get { return _TrackAutoExportIntervalMinutes; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _TrackAutoExportIntervalMinutes, value); }
    }
    double _TrackAutoExportIntervalMinutes;

    [JsonProperty()]
    [DefaultValue(720.0)]
    public double TrackAutoExportLengthMinutes
    {
      get { return _TrackAutoExportLengthMinutes; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _TrackAutoExportLengthMinutes, value); }
    }
    double _TrackAutoExportLengthMinutes;



    /// <summary>
    /// Set only by Load; Project, Log and the export all depend on it.
    /// </summary>
    private MapServerViewModel VM;



    /// <summary>
    /// The finally block runs after every early return and every exception. The track is therefore
    /// trimmed and the window moved forward even when nothing is exported, and an exception still
    /// reaches the caller afterwards.
    /// </summary>
    private void FlushLogPointsIfPossible(DateTime utc_now)
    {
      try
      {
        if (string.IsNullOrWhiteSpace(TrackAutoExportFilename)) return;
        if (!IsTrackAutoExportEnabled) return;

        var project = Project;
        if (project == null) return;

        var path = System.IO.Path.Combine(project.SourceDirectory, TrackAutoExportFilename);

        VM?.Log(nameof(Vessel), $"Auto-export vessel {Name} log of {_LogPoints.Count} points to {path}");

        var ms = new MemoryStream();

        // An empty track still produces and uploads a DXF document without entities.
        var doc = new DxfDocument();
        Layer layer = new Layer("Track");
        layer.Linetype = Linetype.Continuous;
        if (_LogPoints.Count > 0)
        {
          var ct = project.CoordinateTransform;

          var lwpls = new List<LwPolylineVertex>();

          foreach (var lp in _LogPoints)
          {
            // The transform takes longitude as X and latitude as Y and returns project-local
            // coordinates.
            var local_point = ct.GpsToLocal(new System.Windows.Point(lp.LongitudeDeg, lp.LatitudeDeg));
            var lwpl = new LwPolylineVertex(local_point.X, local_point.Y);
            // Each polyline holds at most 100 vertices, and each new one starts with a copy of the
            // previous polyline's last vertex so the pieces join. For example, 250 points yield
            // polylines of 100, 100 and 52 vertices.
            if (lwpls.Count >= 100)
            {
              var lastVertex = lwpls.Last().Clone() as LwPolylineVertex;
              doc.AddEntity(new LwPolyline(lwpls, false) { Layer = layer, Thickness = 3.0 });
              lwpls.Clear();
              lwpls.Add(lastVertex);
            }
            lwpls.Add(lwpl);
          }

          doc.AddEntity(new LwPolyline(lwpls, false) { Layer = layer, Thickness = 3.0 });
        }
        doc.Save(ms, false);

        // Nothing is uploaded when VM or its LocalUploader is null, although the document is still
        // built.
        VM?.LocalUploader?.Upload(path, ms);
      }
      finally
      {
        // Keeps the points newer than the export length minus one interval, so the track again
        // spans the full length after the next interval. With 720 and 20 minutes, points older
        // than 700 minutes are dropped.
        long ts_threshold_utc_js = U.Time.ToJavascript(
          utc_now - TimeSpan.FromMinutes(
            System.Math.Max(0, TrackAutoExportLengthMinutes - TrackAutoExportIntervalMinutes)));
        // delete the points from the head of _LogPoints
        int k = 0;
        // Points are in time order, so k counts the leading points older than the threshold. The
        // rest are shifted to the front and the k duplicated entries at the tail are removed.
        for (; k < _LogPoints.Count; ++k)
        {
          if (_LogPoints[k].TimestampJS >= ts_threshold_utc_js)
            break;
        }
        for (int i = k; i < _LogPoints.Count; i++)
        {
          _LogPoints[i - k] = _LogPoints[i];
        }
        if (k > 0)
          _LogPoints.RemoveRange(_LogPoints.Count - k, k);

        // Log points will end at _LogPointsEndUtc
        _LogPointsEndUtc = _LogPointsEndUtc.AddMinutes(TrackAutoExportIntervalMinutes);
        // If the advanced end is still before now, for instance after a long gap or with a
        // non-positive interval, the window restarts one minute ahead.
        if (_LogPointsEndUtc < utc_now)
          _LogPointsEndUtc = utc_now.AddMinutes(1);// it must be in the future
      }
    }


    internal VesselPosition LastStatus { get; set; }
    internal VesselPosition LastPosition { get; set; }

    /// <summary>
    /// Sets the heading only on a position updated within the last 10 seconds; with no position, or
    /// an older one, the heading is dropped.
    /// </summary>
    internal void UpdateLastTrack(double trackDeg, System.DateTime utcNow)
    {
      VesselPosition vp = LastPosition;
      if (vp == null)
        return;
      if (utcNow.Ticks - (long)vp.TimestampNetUtc > TimeSpan.FromSeconds(10).Ticks)
        return;
      vp.TrackDeg = trackDeg;
    }

    public static Vessel Load(MapServerViewModel vm, string vesselWorkingDirectory, string name)
    {
      // The directory is created first so vessel.ini can be stored there later. VM, Name and the
      // work directory are not part of the JSON and are assigned after loading.
      System.IO.Directory.CreateDirectory(vesselWorkingDirectory);
      var vessel_file_path = System.IO.Path.Combine(vesselWorkingDirectory, VESSEL_FILENAME);
      var result = Json.U.LoadFileOrDefault<Vessel>(vessel_file_path);
      result.VM = vm;
      result.Name = name;
      result.MyWorkDirectory = vesselWorkingDirectory;
      return result;
    }

    public void StartUp()
    {
      // Startup track recorder
      {
        var now_utc = System.DateTime.UtcNow;
        // Oldest timestamp kept: now minus the export length converted to milliseconds.
        var starting_ts = U.Time.ToJavascript(now_utc)
            - (long)(TrackAutoExportLengthMinutes * 60 * 1000);
        // The export below moves this end forward. Without a project, or with a non-positive
        // length, the first later position update reaches FlushLogPointsIfPossible instead.
        _LogPointsEndUtc = now_utc;
        _LogPoints.Clear();
        var project = Project;
        if ((project != null) && (TrackAutoExportLengthMinutes > 0))
        {
          try
          {
            string log_directory = GetVesselLogDirectory(project, Name);
            // Opens today and yesterday plus one more day per full day of export length, oldest
            // first so points stay in time order. For example, 720 minutes opens 2 files and 2000
            // minutes opens 3.
            int days_to_open = 2 + (int)(TrackAutoExportLengthMinutes / (24 * 60)) - 1;
            for (int i = days_to_open; i >= 0; --i)
            {
              var day = now_utc.Subtract(TimeSpan.FromDays(i));
              string log_file = GetLogFilePath(log_directory, day);
              foreach (var lp in LogPoint.LoadLogFile(log_file))
              {
                if (lp.TimestampJS < starting_ts)
                  continue;
                AppendPointIfNeeded(_LogPoints, lp);
              }
            }
            // Exports at once so the drawing shows the restored track and the window end is set.
            FlushLogPointsIfPossible(now_utc);
          }
          catch (Exception ex)
          {
            // Errors from reading or exporting are logged and startup continues with whatever
            // points were loaded.
            VM?.LogException(nameof(Vessel), $"{Name}: Cannot read log files", ex);
          }
        }
      }
    }

    public void Store()
    {
      var vesselFilePath = System.IO.Path.Combine(MyWorkDirectory, VESSEL_FILENAME);
      Json.U.StoreFileIfChanged(vesselFilePath, this);
    }

    public void DeleteFromDisk()
    {
      // Removes the work directory recursively, including vessel.ini.
      DirectoryInfo di = new DirectoryInfo(MyWorkDirectory);
      if (di.Exists)
        di.Delete(true);
    }



    public static string GetVesselLogDirectory(MapProject project, string vesselName)
    {
      // StartUp reads its files from this directory, and Log builds its file paths in it.
      return System.IO.Path.Combine(project.WebDirectory, "Vessel", vesselName, LOG_DIRECTORY);
    }

    public void Log(DateTime utcNow, string line)
    {
      // Nothing is logged without a time, a line, a view model, a project name and a matching
      // project.
      if ((utcNow == DateTime.MinValue) || (line == null) || (VM == null) || (string.IsNullOrWhiteSpace(ProjectName)))
        return;
      var project = Project;
      if (project == null)
        return;
      // A new file is started on the first call, on a new UTC day or after a project change. The
      // old buffer is flushed to the old path first, so earlier lines do not go into the new file.
      if ((string.IsNullOrWhiteSpace(_LogfilePath)) || _LogfileStart == DateTime.MinValue || 
        (_LogfileStart.Date != utcNow.Date) ||
        (_LogfileProjectName != ProjectName))
      {
        FlushLogFileStreamIfAny(ref _LogfileStream, VM.FrontendUploader, _LogfilePath);
        string log_directory = GetVesselLogDirectory(project, Name);
        string full_logfile_path = GetLogFilePath(log_directory, utcNow);
        // With a frontend uploader, the path is converted to its frontend form, which the append
        // requests receive.
        _LogfilePath = VM.FrontendUploader == null ? full_logfile_path : MapServerViewModel.ServerPathToFrontendPath(full_logfile_path);
        _LogfileProjectName = ProjectName;
        _LogfileStart = utcNow;

        VM.Log($"Vessel {Name}", $"Opening log file: {_LogfilePath}");

        _LogfileStream = new MemoryStream();
        _LogfileFlushTimeUtc = utcNow.Add(FLUSH_INTERVAL);

        // write header
        var header = string.Join(",", VesselLineCollector.CreateHeader(this));
        // A header is written whenever a file is opened, so a daily file appended to again after a
        // restart holds more than one header; LoadLogFile skips them.
        AppendLineToLogFileStream(header);
      }

      // The stream is null after each periodic flush; a new one starts with a fresh deadline.
      if (_LogfileStream == null)
      {
        _LogfileStream = new MemoryStream();
        _LogfileFlushTimeUtc = utcNow.Add(FLUSH_INTERVAL);
      }

      AppendLineToLogFileStream(line);

      // Flush per 10 secs or so
      if (utcNow > _LogfileFlushTimeUtc)
      {
        // The deadline is only checked here, so buffered lines are written out on the first Log
        // call after it passes.
        FlushLogFileStreamIfAny(ref _LogfileStream, VM.FrontendUploader, _LogfilePath);
      }
    }
  }
}
