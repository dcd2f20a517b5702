/*
 * Parses an NMEA GGA-like GNS sentence into time, latitude and longitude, reading the same field
 * positions as GGA and keeping the raw split fields in Fields; only the parsed values are
 * serialized to JSON.
 */
using Newtonsoft.Json;
using System;

namespace FenneMex.NMEA
{
    /// <summary>
    /// GNS sentence class
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GNS
    {
        public const string SENTENCE = "GNS";
        public readonly string[] Fields;
        [JsonProperty]
        public TimeSpan Time;
        [JsonProperty]
        public double Latitude;
        [JsonProperty]
        public double Longitude;

        /// <summary>
        /// Initialize a GNS sentence class from a GNS string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static GNS Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return new GNS(s.Split(NMEA.Separators));
        }

        public static GNS Create(string[] fields)
        {
            return new GNS(fields);
        }

        private GNS(string[] fields)
        {
            this.Fields = fields;

            // Index 0 is the sentence tag; the time, both coordinates and their N/S and E/W
            // letters follow at indexes 1 to 5, and bad values throw.
            this.Time = NMEA.ParseTime(fields[1]);
            this.Latitude = NMEA.ParseCoordinate(fields[2], fields[3]);
            this.Longitude = NMEA.ParseCoordinate(fields[4], fields[5]);
        }


    }
}
