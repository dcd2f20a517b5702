using System.IO;
using static System.FormattableString;
using System.Collections.Generic;
using FenneMex.U;
using System;
using System.Linq;
using System.Diagnostics;
using FileInfo = FenneMex.U.FileInfo;

namespace FenneMex.MapServer
{
  [DebuggerDisplay( "PartialUpdateScan {VesselName};{DirectoryIndex};{FileIndex}" )]
  public class PartialUpdateScan
  {
    /// <summary>
    /// Name of the vessel.
    /// </summary>
    public string VesselName;
    public string DirectoryName; // zip
    public int? FileIndex; // zip
    public bool SkipFirstFile;
    const string PARTIAL_PREFIX_LAST = "LAST_";

    public const string PARTIALZIP_DIRECTORY = "PartialZip";

    /// <summary>
    /// Special file FIRST_PREFIX will include all lower values, including 'DIFF_INITIAL'.
    /// </summary>
    public const string PARTIAL_PREFIX_FIRST = "FIRST_";

    /// <summary>
    /// Unlimited length for Minimum-File, Minimum-CS -calculation, also means 'do not prefer complete update over partial updates.'
    /// </summary>
    public const long LENGTH_UNLIMITED = 0;
    public long PartialUpdateMaxLength;
    public FileInfo FirstFile;
    public List<FileInfo> AllPartialFiles;

    static readonly char[] SEMICOLONS = { ';' };

    /// <summary>
    /// Parses a definition as created by ToString.
    /// </summary>
    public static List<PartialUpdateScan> Parse(string definition)
    {
      var result = new List<PartialUpdateScan>();
      if( string.IsNullOrWhiteSpace(definition) ) return result;

      var fields = definition.Split(SEMICOLONS);
      // The definition is read in triples of vessel, directory and file index. Any trailing fields
      // that do not fill a triple are ignored.
      int length = fields.Length / 3;
      for( int n = 0; n < length; n++ )
      {
        int o = n * 3;
        var item = new PartialUpdateScan
        {
          VesselName = fields[o],
          DirectoryName = fields[o + 1],
        };
        string fileIndexField = fields[o + 2];
        if( !string.IsNullOrWhiteSpace(fileIndexField) )
        {
          item.FileIndex = fileIndexField.ParseInt();
        }
        result.Add(item);
      }
      return result;
    }

    /// <summary>
    /// Directories are visited newest first, and the first one that yields a usable first file is
    /// returned. The result is null if none qualifies. Each directory name must match the timestamp
    /// pattern or start with an integer before '_'.
    /// </summary>
    public static PartialUpdateScan Scan(string vesselName, string historyDirectory,
    List<WorkVesselConfiguration> workVessels, Dictionary<string, MapProject.ZipInfo> zipCache, Action<string, string> Log)
    {
      var zipDirectories = Directory.EnumerateDirectories(Path.Combine(historyDirectory, PARTIALZIP_DIRECTORY)).ToList();
      // The sort is descending and ordinal-by-culture on the full path, so later timestamps or
      // larger prefixes come first.
      zipDirectories.Sort((string x, string y) => -x.CompareTo(y));

      // get maximum length of files we are willing to ship in term of Minimum-Files or -CS (it may be comletely impractical to ship Partial Updates
      // in this case.)
      WorkVesselConfiguration workVessel = null;
      if( workVessels != null && workVessels.Count > 0 )
      {
        workVessel = workVessels.FirstOrDefault(v => v.Name == vesselName);
      }
      // With no matching vessel configuration, the limit is 0, meaning LENGTH_UNLIMITED.
      long maxLength = workVessel == null ? 0 : workVessel.PartialUpdateMaxLength;

      foreach( string directory in zipDirectories )
      {
        string versionName = Path.GetFileName(directory);
        if( !FileName.MatchesTimestampPattern( versionName ) && !versionName.TryParsePrefixInt('_', out _ ))
        {
          continue;
        }
        int? fileIndex = -1;
        try
        {
          var firstFiles = new List<FileInfo>();
          var partialFiles = new List<FileInfo>();
          foreach( var filename in Directory.EnumerateFiles(directory, "*.zip") )
          {
            var fi = new FileInfo(filename);
            if( fi.Name.StartsWith(PARTIAL_PREFIX_FIRST ) )
            {
              firstFiles.Add(fi);
            }
            else if( fi.Name.TryParsePrefixInt('_', out _ ) )
            {
              // Partial archives larger than the vessel's limit are dropped before validation, so
              // a shipment never includes them.
              if( maxLength == LENGTH_UNLIMITED || maxLength >= fi.Length)
              {
                partialFiles.Add(fi);
              }
            }
            else
            {
              Log("PartialUpdate.Scan", Invariant($"Unknown zip file: {fi.FullPath}"));
            }
          }

          // Exactly one FIRST_ archive is required; a directory with zero or several is skipped.
          if( firstFiles.Count != 1 )
          {
            Log("PartialUpdate.Scan", Invariant($"First file missing in {directory}"));
            continue;
          }

          // test so we get the first one to root
          var firstFile = zipCache.GetFirstOkZip(firstFiles, Log);
          if( firstFile == null )
          {
            Log("PartialUpdate.Scan", Invariant($"First file incomplete in {directory}"));
            continue;
          }

          const int MAYBE = 1;

          // Optimization, we only need to test the last file
          FileInfo firstZipFound = null;

          // No partial update files, thus, update complete version to complete
          if( partialFiles.Count == 0 )
          {
            fileIndex = null;
          }
          else
          {
            // Search last partial file - first sorting them before testing
            partialFiles.Sort((FileInfo x, FileInfo y) => -x.Name.CompareTo(y.Name));
            firstZipFound = zipCache.GetFirstOkZip(partialFiles, Log);
            // Also checks sanity of the last one - if test fails, use complete update instead
            if( firstZipFound == null )
            {
              // If no partial archive is valid, the file index is null, which means a complete
              // update from the first file only.
              fileIndex = null;
            }
            else
            {
              fileIndex = firstZipFound.Name.ParsePrefixInt('_');
            }
          }

          // if this file turns up to be okay
          if( MAYBE != 0 && ( fileIndex == null || fileIndex >= 0 ))
          {
            // After test, remove all files, so that the size is minimized, because of lazy loading
            partialFiles.Sort((FileInfo x, FileInfo y) => x.Name.CompareTo(y.Name));
            if( firstZipFound != null )
            {
              while( partialFiles.Count > 0 && partialFiles.Last() != firstZipFound )
              {
                partialFiles.RemoveAt(partialFiles.Count - 1);
              }
            }

            var scan = new PartialUpdateScan
            {
              VesselName = vesselName,
              DirectoryName = versionName,
              FileIndex = fileIndex,
              FirstFile = firstFile,
              AllPartialFiles = partialFiles,
              PartialUpdateMaxLength = maxLength,
            };
            if( workVessel != null )
            {
              // Only vessels without the IsImportant flag may skip the first file.
              scan.SkipFirstFile = !workVessel.IsImportant;
            }
            return scan;
          }
        } catch( Exception exc )
        {
          Log("PartialUpdate.Scan", Invariant($"Failed to scan directory {directory} because:{exc.Message}"));
        }
      }
      return null;
    }

    /// <summary>
    /// Render current PartialUpdate scan result to a string definition.
    /// </summary>
    public static string ToString(List<PartialUpdateScan> self)
    {
      // This produces the triples that Parse reads; a null FileIndex becomes an empty third field.
      if( self == null ) return string.Empty;

      var sb = new System.Text.StringBuilder();
      foreach( var item in self )
      {
        if( sb.Length > 0 ) sb.Append(';');
        sb.Append(item.VesselName);
        sb.Append(';');
        sb.Append(item.DirectoryName);
        sb.Append(';');
        if( item.FileIndex != null ) sb.Append(item.FileIndex.Value.IntToString());
      }
      return sb.ToString();
    }


    /// <summary>
    /// Returns whether directories and file index mismatch, such that a complete update is preferable.  
    /// </summary>
    public static bool IsFullUpdateRequired(IReadOnlyList<PartialUpdateScan> scan1, IReadOnlyList<PartialUpdateScan> scan2)
    {
      // Any empty or null list, or lists of different lengths, force a full update.
      if( scan1 == null || scan1.Count == 0 || scan2 == null || scan2.Count == 0 || scan1.Count != scan2.Count )
      {
        return true;
      }

      for( int n = scan1.Count, i = 0; i < n; i++ )
      {
        var s1 = scan1[i];
        var s2 = scan2[i];
        // FileIndex is not compared here; only a change of vessel or directory at the same
        // position counts.
        if( s1.VesselName != s2.VesselName || s1.DirectoryName != s2.DirectoryName )
        {
          return true;
        }
      }

      return false;
    }
  } // PartialUpdateScan
}
