using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenneMex.U;

namespace FenneMex.MapServer
{
  /// <summary>
  /// A vessel listed in a project's History.txt, one per line: "name[,partialUpdateMaxLength[,important]]".
  /// The length is in bytes, 0 or missing meaning unlimited; important is 1 or true. Blank lines and
  /// lines starting with '#' are skipped.
  /// </summary>
  public class WorkVesselConfiguration
  {
    static readonly char[] COMMAS = { ',' };

    public string Name;
    public long PartialUpdateMaxLength;
    public bool IsImportant;

    public static List<WorkVesselConfiguration> LoadHistoryFile(string filepath)
    {
      var result = new List<WorkVesselConfiguration>();
      foreach( var line in File.ReadLines(filepath) )
      {
        var fields = line.Split(COMMAS).Select(f => f.Trim()).ToArray();
        if( fields[0].Length == 0 || fields[0].StartsWith("#") ) continue;
        var vessel = new WorkVesselConfiguration { Name = fields[0] };
        if( fields.Length > 1 ) InvariantCultureUtils.TryParseInt64(fields[1], out vessel.PartialUpdateMaxLength);
        if( fields.Length > 2 ) vessel.IsImportant = fields[2] == "1" || string.Equals(fields[2], "true", StringComparison.OrdinalIgnoreCase);
        result.Add(vessel);
      }
      return result;
    }

    public static bool ContainsVessel(List<WorkVesselConfiguration> vessels, string name)
    {
      return vessels != null && vessels.Any(v => v.Name == name);
    }
  }
}
