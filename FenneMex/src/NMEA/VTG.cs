using Newtonsoft.Json;
using System;

namespace FenneMex.NMEA
{

    /// <summary>
    /// Course over ground message. Can include magnetic heading, but not reliable as such from a GPS unit.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class VTG
    {
        [JsonProperty]
        public double? TrackDeg { get; set; }
        [JsonProperty]
        public double? TrackMagneticDeg { get; set; }
        /// <summary>
        /// Speed in Knots.
        /// </summary>
        [JsonProperty]
        public double? SpeedKnots { get; set; }

        public static VTG Create(string[] fields)
        {
            return new VTG(fields);
        }

        public static VTG Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return new VTG(s.Split(NMEA.Separators));
        }

        private VTG(string[] fields)
        {
            // Like the other two fields, an empty or bad track field (a GPS unit not moving) is
            // turned into null here.
            TrackDeg = U.InvariantCultureUtils.TryParseFloat(fields[1]);
            // Fields 3 and 5 are read as magnetic track and speed in knots; fields 2, 4 and beyond
            // are skipped.
            TrackMagneticDeg = U.InvariantCultureUtils.TryParseFloat(fields[3]);
            SpeedKnots = U.InvariantCultureUtils.TryParseFloat(fields[5]);
        }
    }
}
