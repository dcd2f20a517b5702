#nullable enable

using Newtonsoft.Json;
using FenneMex.MapServer.Messages;
using FenneMex.Json;
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using static System.FormattableString;


namespace FenneMex.MapServer
{
  /// <summary>
  /// A file structure that is replicated between project PartialUpdate directory and WebProject directory.
  /// Because this index contains the Geotags project-relative absolute filenames - and DEM_Server doesn't know
  /// the WebServer's project-relative directory (aka web path), we replicate and calculate the absolute filenames
  /// in a plausible way. The user can override the project path by modifying these files on the server's computer locally.
  ///</summary>
  public class GeotagIndexFile
  {
    #region Paths

    const string GEOTAG_DIRECTORY = "Geotag";
    const string INDEX_FILENAME = "index.json";

    /// <summary>
    /// Manages on the location(s) of the Geotag.
    /// </summary>
    internal struct Paths
    {
      public readonly string BaseDirectory;
      public readonly string BaseIndexFile;
      public readonly string? GeotagDirectory;
      public readonly string? GeotagIndexFile;

      public Paths(string projectDirectory, string? geotagName)
      {
        BaseDirectory = Path.Combine(projectDirectory, GEOTAG_DIRECTORY);
        Directory.CreateDirectory(BaseDirectory);
        BaseIndexFile = Path.Combine(BaseDirectory, INDEX_FILENAME);

        if( string.IsNullOrEmpty(geotagName) )
        {
          GeotagDirectory = null;
          GeotagIndexFile = null;
        }
        else
        {
          GeotagDirectory = Path.Combine(BaseDirectory, geotagName);
          Directory.CreateDirectory(GeotagDirectory);
          GeotagIndexFile = Path.Combine(GeotagDirectory, INDEX_FILENAME);
        }
      }
    }
    #endregion // Paths

    #region GeotagUpdater

    /// <summary>
    /// Manages replicating a change on multiple project folders.
    ///</summary>
    internal struct GeotagUpdater
    {
      public readonly Paths[] Paths;
      public readonly ProjectIndex Index;
      public readonly GeotagComplete Geotag;

      public GeotagUpdater(ProjectIndex index, GeotagComplete? geotag, string? geotagName)
      {
        // Index 0 is always the source project and index 1 the web project; later loops treat
        // element 0 as the master copy and copy its serialized text to the others. Both
        // directories must be non-null, because Paths creates folders under them.
        Paths = new Paths[] { new Paths(index._Project.SourceDirectory!, geotagName), new Paths(index._Project.WebDirectory!, geotagName) };
        Index = index;

        // When no geotag is passed, the one with that name is looked up in the index; it stays
        // null if no name is given or none matches.
        Geotag = geotag == null && index != null && !string.IsNullOrEmpty(geotagName) ? index.Index.FirstOrDefault(x => x.Name == geotagName) : geotag;
      }

      public void StoreGeotag()
      {
        // The whole project index is serialized once and the same text is written to every other
        // folder, so the copies stay byte-identical.
        string content = FenneMex.Json.U.StoreFileIfChanged(Paths[0].BaseIndexFile, Index);
        // Only the fields of the base Geotag type go into the per-geotag file; Name and Files are
        // left out, because the directory name supplies Name and a directory scan rebuilds Files.
        var storedGeotag = new GeotagIndexFile.Geotag
        {
          Category = Geotag.Category,
          TimestampUtc = Geotag.TimestampUtc,
          Location = Geotag.Location,
          Description = Geotag.Description,
          VideoLinks = Geotag.VideoLinks,
        };

        // This needs a geotag name, because GeotagIndexFile is null when the updater was built
        // without one.
        string contentGeotag = FenneMex.Json.U.StoreFileIfChanged(Paths[0].GeotagIndexFile!, storedGeotag);

        for( int n = 1; n < Paths.Length; n++ )
        {
          FileUtils.WriteAllTextIfChanged(Paths[n].BaseIndexFile, content);
          FileUtils.WriteAllTextIfChanged(Paths[n].GeotagIndexFile!, contentGeotag);
        }
      }

      public void DeleteGeotag()
      {
        // The entry is removed from memory before the index is written, so the written index no
        // longer lists it.
        Index.Index.Remove(Geotag);
        string content = FenneMex.Json.U.StoreFileIfChanged(Paths[0].BaseIndexFile, Index);
        for( int n = 0; n < Paths.Length; n++ )
        {
          if( n > 0 )
          {
            FileUtils.WriteAllTextIfChanged(Paths[n].BaseIndexFile, content);
          }
          // The whole geotag directory, including attached images, is removed recursively in every
          // project folder.
          Directory.Delete(Paths[n].GeotagDirectory!, true);
        }
      }
    }
    #endregion GeotagUpdater


    #region Project Index and its Entries

    /// <summary>
    /// A geotagged location juist before deserialization
    ///</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Geotag
    {
      /// <summary>
      /// Type of Geotag, such as 'Panorama'.
      ///</summary>
      [JsonProperty]
      public string? Category
      {
        get;
        set;
      }

      /// <summary>
      /// Creation time, in Unix seconds (UTC).
      ///</summary>
      [JsonProperty]
      public long TimestampUtc
      {
        get;
        set;
      }

      /// <summary>
      /// Position.
      ///</summary>
      [JsonProperty]
      [JsonConverter(typeof(SystemWindowsPointNullableJsonHandler))]
      public Point? Location
      {
        get;
        set;
      }

      /// <summary>
      /// Description as free text.
      ///</summary>
      [JsonProperty]
      public string? Description
      {
        get;
        set;
      }

      /// <summary>
      /// Links to videos.
      ///</summary>
      [JsonProperty]
      public ObservableCollection<string>? VideoLinks
      {
        get;
        set;
      }
    }


    /// <summary>
    /// A geotagged location, as seen by the Client.
    ///</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GeotagComplete : Geotag
    {
      /// <summary>
      /// Unique name.
      ///</summary>
      public string? Name
      {
        get;
        set;
      }

      /// <summary>
      /// Additional files, such as photos and maps.
      ///</summary>
      [JsonProperty]
      public List<string>? Files
      {
        get;
        set;
      }
    }


    /// <summary>
    /// Contents of an GEOTAG_DIRECTORY/index.json file.
    ///</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ProjectIndex
    {
      internal MapProject _Project = null!;

      /// <summary>
      /// Geotags, stored by their unique name.
      ///</summary>
      [JsonConverter(typeof(ObservableCollectionAsDictionaryJsonHandler<string, GeotagComplete>), "Name")]
      [JsonProperty]
      public ObservableCollection<GeotagComplete> Index
      {
        get;
        set;
      }
      /// <summary>
      /// Prefers an existing source index.json. If there is none, it rebuilds the index from the
      /// geotag subdirectories and writes it to both folders. If either project directory is unset
      /// or no Geotag folder exists, it returns an empty index that is not saved.
      /// </summary>
      public static ProjectIndex LoadDirectory(MapProject project)
      {
        string? projectGeotags = null;

        // read project index file if possible
        if( project.SourceDirectory != null )
        {
          projectGeotags = Path.Combine(project.SourceDirectory, GEOTAG_DIRECTORY);
          var projectIndexFile = Path.Combine(projectGeotags, INDEX_FILENAME);
          if( File.Exists(projectIndexFile) )
          {
            // Once read, the file is returned as it is, with no check against the subdirectories
            // actually present.
            var read = FenneMex.Json.U.LoadFileOrDefault<ProjectIndex>(projectIndexFile);
            read._Project = project;
            return read;
          }
        }

        var projectIndex = new ProjectIndex { _Project = project, Index = new ObservableCollection<GeotagComplete>()};

        if( project.SourceDirectory == null || project.WebDirectory == null || !Directory.Exists(projectGeotags) )
        {
          return projectIndex;
        }

        // With no geotag name only the base paths are used. Building the updater also creates the
        // Geotag folder in the web directory.
        var updater = new GeotagUpdater(projectIndex, null, null);
        {
          // read index from existing geotags on project directory, server-side only.
          foreach( var geotagDirectory in Directory.EnumerateDirectories(updater.Paths[0].BaseDirectory) )
          {
            var geotagIndex = FenneMex.Json.U.LoadFileOrDefault<GeotagComplete>(Path.Combine(geotagDirectory, INDEX_FILENAME));

            // override .Name with the physical one, in terms of the physical existence of a directory
            geotagIndex.Name = Path.GetFileName(geotagDirectory);

            // search for additional files
            geotagIndex.Files = new List<string>();
            foreach( var filename in Directory.EnumerateFiles(geotagDirectory) )
            {
              var filenameOnly = Path.GetFileName(filename);
              // The per-geotag index.json is matched case-insensitively, so it is never listed as
              // an attached file.
              if( !string.Equals(filenameOnly, INDEX_FILENAME, StringComparison.OrdinalIgnoreCase) )
              {
                geotagIndex.Files = ListExtensions.AddAndCreateIfNeeded(geotagIndex.Files, filenameOnly);
              }
            }

            projectIndex.Index.Add(geotagIndex);
          }

          var content = FenneMex.Json.U.StoreFileIfChanged(updater.Paths[0].BaseIndexFile, projectIndex);
          for( int n = 1; n < updater.Paths.Length; n++ )
          {
            FileUtils.WriteAllTextIfChanged(updater.Paths[n].BaseIndexFile, content);
          }
        }

        return projectIndex;
      }

      /// <summary>
      /// Creates a geotag with default values, saves it to both folders, and returns it under its
      /// new name.
      /// </summary>
      public KeyValuePair<string, GeotagComplete> AddGeotag(Point location)
      {
        // Important: With respect to both JavaScript and C#/Xaml/.NET, 'short timestamp' must have its decimal point replaced by 'underscore':
        // Using TimeStamp.ToString("X", CultureInfo.InvariantCulture) - as suggested at [https://stackoverflow.com/a/1779928] - resulted in an
        // odd transparent background for page elements "#name", which couldn't be fixed in any way, as 'focus' functionality messed completely
        // with it (partially for example, if 'focus' and 'hover' had the same 'background-color', #name would without a background-image and even
        // seemingly ignore the 'is transparent' property, although (I guess it got applied for another element...)

        DateTimeOffset when = DateTimeOffset.UtcNow;
        long timestampUtc = when.ToUnixTimeSeconds();

        // The name is the Unix seconds and the milliseconds joined by an underscore. For example,
        // 1700000000 s plus 42 ms gives "1700000000_042". Two calls in the same millisecond would
        // produce the same name.
        string name = Invariant($"{timestampUtc}_{when.Millisecond:D3}");

        var geotag = new GeotagComplete
        {
          Category = "Object",
          Name = name,
          TimestampUtc = timestampUtc,
          Location = location,
          Description = "No description",
          Files = new List<string>()
        };

        // The updater is built before the geotag goes into the index. Because it is passed
        // directly, no lookup is needed.
        var updater = new GeotagUpdater(this, geotag, name);
        Index.Add(geotag);

        updater.StoreGeotag();

        return new KeyValuePair<string, GeotagIndexFile.GeotagComplete>(name, geotag);
      }

      public string? Delete(string geotagName)
      {
        var geotagFound = Index.FirstOrDefault(gt => gt.Name == geotagName);
        if( geotagFound == default(GeotagComplete) )
        {
          return null;
        }
        var updater = new GeotagUpdater(this, geotagFound, geotagName);

        updater.DeleteGeotag();

        return geotagName;
      }

      public KeyValuePair<string, Geotag>? ChangeGeotag(KeyValuePair<string, Geotag> geotagChanges)
      {
        var geotag_id = geotagChanges.Key;

        var geotagFound = Index.FirstOrDefault(gt => gt.Name == geotag_id);
        if( geotagFound == default(GeotagComplete) )
        {
          return null;
        }

        var updater = new GeotagUpdater(this, geotagFound, geotag_id);
        var modifiedGeotag = geotagChanges.Value;
        bool changed = false;

        // A null field in the change request means "leave unchanged", so a field can never be
        // cleared to null through this method.
        if( modifiedGeotag.Description != null )
        {
          geotagFound.Description = modifiedGeotag.Description;
          changed = true;
        }
        if( modifiedGeotag.VideoLinks != null )
        {
          geotagFound.VideoLinks = modifiedGeotag.VideoLinks;
          changed = true;
        }
        if( modifiedGeotag.Category != null )
        {
          geotagFound.Category = modifiedGeotag.Category;
          changed = true;
        }
        if( modifiedGeotag.Location != null )
        {
          geotagFound.Location = modifiedGeotag.Location;
          changed = true;
        }

        if( !changed )
        {
          return null;
        }

        updater.StoreGeotag();

        // The reply echoes only the requested changes, with unchanged fields left null, rather
        // than the full stored geotag.
        return new KeyValuePair<string, Geotag>(geotag_id, new Geotag { Description = modifiedGeotag.Description, VideoLinks = modifiedGeotag.VideoLinks, Category = modifiedGeotag.Category, Location = modifiedGeotag.Location });
      }

      public KeyValuePair<string, string> ? AddImageToGeotag(KeyValuePair<string, FileData> imageUploadGeotag)
      {
        var geotag_id = imageUploadGeotag.Key;

        var geotagFound = Index.FirstOrDefault(gt => gt.Name == geotag_id);
        if( geotagFound == default(GeotagComplete) )
        {
          return null;
        }

        if( geotagFound == null || imageUploadGeotag.Value == null ||
            imageUploadGeotag.Value.Data == null || imageUploadGeotag.Value.Data.Length == 0 ||
            String.IsNullOrWhiteSpace(imageUploadGeotag.Value.Name) )
        {
          return null;
        }

        // Throws FormatException when the data is not valid Base64.
        byte[] content = Convert.FromBase64String(imageUploadGeotag.Value.Data);

        // re-construct filename to drop unnecessary events like "'" quotes
        StringBuilder sb = new StringBuilder();
        string filenameGiven = imageUploadGeotag.Value.Name;
        // The name is cut to 150 characters, and every character other than a letter, digit or '.'
        // becomes '_'. For example, "my photo's.jpg" becomes "my_photo_s.jpg".
        for( int n = 0; n < 150 && n < filenameGiven.Length; n++ )
        {
          char ch = filenameGiven[n];
          if( char.IsLetterOrDigit(ch) || ch == '.' )
          {
            sb.Append(ch);
          }
          else
          {
            sb.Append('_');
          }
        }

        var updater = new GeotagUpdater(this, geotagFound, geotag_id);

        var directoryName = updater.Paths[0].GeotagDirectory!;

        string filenameOnly = sb.ToString();
        string originalFilenameOnly = filenameOnly;
        string absoluteFilename = Path.Combine(directoryName, filenameOnly);
        // Existing names are never overwritten. A counter is added before the extension: "a.jpg",
        // then "a_0.jpg", then "a_1.jpg". Only the source folder is checked for clashes.
        for( int count = 0; File.Exists(absoluteFilename); count++ )
        {
          filenameOnly = Invariant($"{Path.GetFileNameWithoutExtension(originalFilenameOnly)}_{count}{Path.GetExtension(originalFilenameOnly)}");

          absoluteFilename = Path.Combine(directoryName, filenameOnly);
        }

        // propagate server-side
        File.WriteAllBytes(absoluteFilename, content);
        geotagFound.Files = ListExtensions.AddAndCreateIfNeeded(geotagFound.Files, filenameOnly);

        // propagate server-side to web project too
        for( int i = 1; i < updater.Paths.Length; i++ )
        {
          // The web copy gets the same final name as the source file, even if that overwrites a
          // file already there.
          File.WriteAllBytes(Path.Combine(updater.Paths[i].GeotagDirectory!, filenameOnly), content);
        }
        updater.StoreGeotag();

        return new KeyValuePair<string, string>(geotag_id, filenameOnly);
      }
    }
    #endregion // ProjectIndex and GeotagIndex

    public GeotagIndexFile() { }

  }  // GeotagIndexFile
} // namespace FenneMex.MapServer
