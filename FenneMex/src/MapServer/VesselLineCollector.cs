/*
 * Groups position, status and part-heading messages that arrive close together into one CSV line
 * whose columns follow CreateHeader. A group ends when more than 0.3 seconds have passed since its
 * first message, when latitude and longitude arrive again, or when another filled column would be
 * overwritten. The time check runs on the next message or on a FetchLineIfAny poll. Each finished
 * line comes with the time of its first message; NULL_RESULT means nothing was completed, and
 * groups lacking latitude or longitude are discarded.
 */
using FenneMex.MapServer.Messages;
using System;
using System.Linq;
using System.Text;

namespace FenneMex.MapServer
{
  public class VesselLineCollector
  {
    // indices in the Line array
    public const int INDEX_TIMESTAMP_JS = 0; // contains the timestamp of the first part of the group in Javascript format
    public const int INDEX_LATITUDE = 1;
    public const int INDEX_LONGITUDE = 2;
    public const int INDEX_Z = 3;

    public const int INDEX_SPEED_KNOTS = 4;
    public const int INDEX_STATUS_TIME_JS = 5;
    public const int INDEX_STATUS = 6;
    public const int INDEX_POSITION_KM = 7;
    public const int START_PARTS_INDEX = 8;
    public static readonly TimeSpan MAX_PACKET_DURATION = TimeSpan.FromSeconds(0.3);
    public readonly string[] Header;

    /// <summary>
    /// Sentinel compared by value: no time and no line.
    /// </summary>
    public static readonly (DateTime, string) NULL_RESULT = (DateTime.MinValue, null);

    private readonly Vessel _Vessel;
    readonly StringBuilder _StringBuilder = new StringBuilder();
    readonly string[] _Line;

    public static string[] CreateHeader(Vessel vessel)
    {
      // Eight fixed columns followed by one per part, in Parts order; two parts give ten columns.
      var result = new string[START_PARTS_INDEX + vessel.Parts.Count];
      result[INDEX_TIMESTAMP_JS] = "TimestampJS";
      result[INDEX_LATITUDE] = "Latitude";
      result[INDEX_LONGITUDE] = "Longitude";
      result[INDEX_Z] = "Z";
      {
        result[INDEX_SPEED_KNOTS] = "SpeedKnots";
        result[INDEX_STATUS_TIME_JS] = "StatusTimeJS";
        result[INDEX_STATUS] = "Status";
        result[INDEX_POSITION_KM] = "PositionKm";
      }
      for (int i = 0; i < vessel.Parts.Count; ++i)
        result[START_PARTS_INDEX + i] = vessel.Parts[i].Name;
      return result;
    }

    public VesselLineCollector(Vessel vessel)
    {
      _Vessel = vessel;
      Header = CreateHeader(vessel);
      _Line = new string[Header.Length];
    }

    /// <summary>
    /// Time of the group's first message; MinValue means no group is open.
    /// </summary>
    DateTime _FirstTimeUtc = DateTime.MinValue;
    DateTime _LastTimeUtc = DateTime.MinValue;

    (DateTime, string) FlushLine()
    {
      // Joins the columns with commas, leaving missing values empty, and clears them. With ten
      // columns and only latitude, longitude and speed set, the line has the shape
      // ts,lat,lon,,speed,,,,, .
      var sb = _StringBuilder;
      bool has_no_values = true;
      {
        foreach (var item in _Line)
          if (item != null)
          {
            has_no_values = false;
            break;
          }
        // This return comes before the finally block, so the group times are left as they are when
        // no column holds a value.
        if (has_no_values)
          return NULL_RESULT;
      }
      var result = NULL_RESULT;
      try
      {
        // If one of the core values is missing, nullify the whole line
        if ((_Line[INDEX_LATITUDE] == null) || (_Line[INDEX_LONGITUDE] == null))
        {
          for (int i = 0; i < _Line.Length; ++i)
            _Line[i] = null;
          return NULL_RESULT;
        }

        // The timestamp column comes from the group's first message, not from the time of
        // flushing.
        long ts = U.Time.ToJavascript(_FirstTimeUtc);
        _Line[INDEX_TIMESTAMP_JS] = U.InvariantCultureUtils.Int64ToString(ts);

        for (int k = 0; k < _Line.Length; ++k)
        {
          if (k > 0)
            sb.Append(',');
          string s = _Line[k];
          if (s != null)
            sb.Append(s);
          _Line[k] = null;
        }
        result = (_FirstTimeUtc, sb.ToString());
      }
      finally
      {
        sb.Clear();
        _FirstTimeUtc = DateTime.MinValue;
        _LastTimeUtc = DateTime.MinValue;
      }
      return result;
    }
    /// <summary>
    /// Returns the line flushed by a duplicate value, or else the result the caller already holds.
    /// </summary>
    (DateTime, string) AssignToLine(int index, ref bool has_duplicate, string s, (DateTime, string) result)
    {
      // A filled column means a new group has begun. The old one is flushed, together with any
      // values this message has already placed, and the new value starts the next line.
      if (_Line[index] != null)
      {
        result = FlushLine();
        has_duplicate = true;
      }
      _Line[index] = s;
      return result;
    }
    public (DateTime, string) ProcessMessage(DateTime utcNow, ToWebUser message)
    {
      // At most one line is produced per call, because any flush empties the line and each column
      // is assigned at most once per message.
      var result = NULL_RESULT;
      {   // Flush the time span has exceeded
        if ((_FirstTimeUtc != DateTime.MinValue) && (utcNow.Subtract(_FirstTimeUtc) > MAX_PACKET_DURATION))
        {
          result = FlushLine();
        }
      }
      if (message == null)
      {
        return result;
      }

      bool ignore_either_coordinates = false;

      // The same VesselPosition value is tested against both Position and VesselPosition, so one
      // message can fill both coordinate and status columns.
      if (message.VesselPosition is Messages.Position pos)
      {
        if (pos.Location != null)
        {
          var loc = pos.Location.Value;
          if ((_Line[INDEX_LATITUDE] != null) && (_Line[INDEX_LONGITUDE] != null))
          {
            result = FlushLine();
            ignore_either_coordinates = true;
            // assigning duplicate value of Longitude/Latitude is normal, because the vesser server sends N and E,N and E packets
            // Sending Longitude & Latitude again is a sign that the previous group is completed.
          }
          _Line[INDEX_LATITUDE] = U.InvariantCultureUtils.FloatToString(loc.Y);
          _Line[INDEX_LONGITUDE] = U.InvariantCultureUtils.FloatToString(loc.X);
        }
        if (pos.Z != null)
          result = AssignToLine(INDEX_Z, ref ignore_either_coordinates, U.InvariantCultureUtils.FloatToString(pos.Z.Value), result);
      }
      if (message.VesselPosition is Messages.VesselPosition vp)
      {
        if (vp.SpeedKnots != null)
          result = AssignToLine(INDEX_SPEED_KNOTS, ref ignore_either_coordinates, U.InvariantCultureUtils.FloatToString(vp.SpeedKnots.Value), result);
        if (vp.StatusTimeNetUtc != null)
        {
          var status_time_ts = U.Time.ToJavascript((long)vp.StatusTimeNetUtc.Value);
          result = AssignToLine(INDEX_STATUS_TIME_JS, ref ignore_either_coordinates, U.InvariantCultureUtils.Int64ToString(status_time_ts), result);
        }
        if (!string.IsNullOrEmpty(vp.Status))
          result = AssignToLine(INDEX_STATUS, ref ignore_either_coordinates, vp.Status, result);
        if (vp.PositionKm != null)
          result = AssignToLine(INDEX_POSITION_KM, ref ignore_either_coordinates, U.InvariantCultureUtils.FloatToString(vp.PositionKm.Value), result);
      }
      if (message.VesselPartHeading is Messages.VesselPartHeading vph)
      {
        // Headings are matched by part name against the header; an unknown name is ignored, and
        // with duplicate names the first column wins.
        for (int i = START_PARTS_INDEX; i < Header.Length; ++i)
        {
          if (Header[i] == vph.Name)
          {
            result = AssignToLine(i, ref ignore_either_coordinates, U.InvariantCultureUtils.FloatToString(vph.Heading), result);
            break;
          }
        }
      }

      {
        // A group starts with the first message after a flush, even one whose values were all
        // skipped.
        if (_FirstTimeUtc == DateTime.MinValue)
          _FirstTimeUtc = utcNow;
        _LastTimeUtc = utcNow;
      }
      return result;
    }

    public (DateTime, string) FetchLineIfAny(System.DateTime utcNow)
    {
      // Lets a poller close a group when no further message arrives, using the same time test as
      // ProcessMessage.
      if ( (_FirstTimeUtc != DateTime.MinValue) && (utcNow.Subtract(_FirstTimeUtc) > MAX_PACKET_DURATION))
      {
        // flush it
        return FlushLine();
      }
      return NULL_RESULT;
    }

  }
}
