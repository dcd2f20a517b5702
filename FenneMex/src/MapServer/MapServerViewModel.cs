using FenneMex.Internet;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace FenneMex.MapServer
{
  /// <summary>
  /// What the map server's parts share: the vessels and projects, the directories, the uploaders and
  /// the log. Log lines go to the console.
  /// </summary>
  public class MapServerViewModel : PropertyChangedNotifier
  {
    public ObservableCollection<Vessel> Vessels { get; } = new ObservableCollection<Vessel>();

    public ObservableCollection<MapProject> Projects { get; } = new ObservableCollection<MapProject>();

    /// <summary>
    /// Where public projects' tiles are written when there is no front-end uploader.
    /// </summary>
    public string MapDirectory { get; set; }

    /// <summary>
    /// Holds python.exe and Scripts/ with GDAL's scripts, for the GeoTIFF export.
    /// </summary>
    public string PyPyDirectory { get; set; }

    public LocalFileUploader LocalUploader { get; set; }

    /// <summary>
    /// Sends tiles and logs to the front-end web server; null means files are written locally.
    /// </summary>
    public WebServerUploader FrontendUploader { get; set; }

    private ProjectStatus _LastProjectStatus;
    public ProjectStatus LastProjectStatus
    {
      get { return _LastProjectStatus; }
      private set { SetPropertyAndNotifyIfNeeded(ref _LastProjectStatus, value); }
    }

    private static readonly object LogLock = new object();

    public void Log(string prefix, string message)
    {
      lock (LogLock)
      {
        Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {prefix}: {message}");
      }
    }

    public void LogException(string prefix, string message, Exception exception)
    {
      U.ExceptionLogger.Log(Log, prefix, message, exception);
    }

    /// <summary>
    /// Keeps the project's latest activity as LastProjectStatus; the start, the end and errors of an
    /// export are logged too. Called from parallel export threads.
    /// </summary>
    public void LogProjectActivity(MapProject project, string message, ProjectState state)
    {
      LastProjectStatus = new ProjectStatus { Timestamp = DateTime.UtcNow, ProjectName = project.Name, Message = message, State = state };
      if (state != ProjectState.RUNNING)
        Log(project.Name, $"{state} {message}");
    }

    /// <summary>
    /// The path the front-end web server knows a file of this computer by: the full path without its
    /// root (drive or leading '/'), with '/' separators. "C:\www\map\DTM\7\1\2.png" gives
    /// "www/map/DTM/7/1/2.png".
    /// </summary>
    public static string ServerPathToFrontendPath(string serverPath)
    {
      var fullPath = Path.GetFullPath(serverPath);
      return fullPath.Substring(Path.GetPathRoot(fullPath).Length).Replace('\\', '/');
    }

    /// <summary>
    /// UTC time as "2024-03-05T14:07:09Z".
    /// </summary>
    public static string CreateIsoTimestamp(DateTime time)
    {
      return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
  }
}
