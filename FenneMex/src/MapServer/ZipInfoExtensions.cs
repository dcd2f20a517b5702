using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using FileInfo = FenneMex.U.FileInfo;

namespace FenneMex.MapServer
{
  public static class ZipInfoExtensions
  {
    /// <summary>
    /// The first candidate whose zip opens and whose entries all read to their end. Results are
    /// kept in the cache by path and tested again only when the file's length or write time changed.
    /// </summary>
    public static FileInfo GetFirstOkZip(this Dictionary<string, MapProject.ZipInfo> zipCache, List<FileInfo> candidates, Action<string, string> Log)
    {
      foreach( var candidate in candidates )
      {
        if( !zipCache.TryGetValue(candidate.FullPath, out var zipInfo) || zipInfo.Info != candidate )
        {
          zipInfo = MapProject.ZipInfo.Create(candidate, IsZipOk(candidate.FullPath, Log));
          zipCache[candidate.FullPath] = zipInfo;
        }
        if( zipInfo.IsOk ) return candidate;
      }
      return null;
    }

    static bool IsZipOk(string filepath, Action<string, string> Log)
    {
      try
      {
        using( var archive = ZipFile.OpenRead(filepath) )
        {
          foreach( var entry in archive.Entries )
          {
            using( var stream = entry.Open() ) stream.CopyTo(Stream.Null);
          }
        }
        return true;
      }
      catch( Exception e )
      {
        Log("Zip", $"Damaged or incomplete {filepath}: {e.Message}");
        return false;
      }
    }
  }
}
