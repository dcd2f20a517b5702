/*
 * Parses the fields of an NMEA GGA sentence into time, latitude, longitude, fix quality and
 * altitude, and builds GGA lines from a UTC time and a position. Both parse paths split on commas
 * and asterisks and read fixed field positions. Parse treats coordinates as ddmm.mmmm numbers,
 * while ParseXFormat takes a fixed count of leading digits as degrees. Only the parsed values are
 * serialized to JSON; the raw Fields array is not.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Windows;

namespace FenneMex.NMEA
{
    /// <summary>
    /// GGA sentence class
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GGA
    {
        public const string SENTENCE = "GGA";
        public readonly string[] Fields;
        [JsonProperty]
        public TimeSpan Time;
        [JsonProperty]
        public double Latitude;
        [JsonProperty]
        public double Longitude;
        [JsonProperty]
        public double Altitude;
        [JsonProperty]
        public string GpsQuality;

        /// <summary>
        /// Initialize a GGA sentence class from a GGA string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static GGA Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // The checksum is not verified here; after the split it is simply the last field.
            return new GGA(s.Split(NMEA.Separators));
        }

        public static GGA ParseXFormat(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return new GGA(s.Split(NMEA.Separators), xformat:true);
        }

        /// <summary>
        /// Expects the same layout Parse produces, with the sentence tag at index 0 and the time at
        /// index 1.
        /// </summary>
        public static GGA Create(string[] fields)
        {
            return new GGA(fields);
        }

        public static string LineOf(DateTime timestampUtc, Point lonLat)
        {
            // Point holds longitude in X and latitude in Y, hence the swap; a time of 12:05:09.040
            // gives "120509.040". The fields after the position are fixed text.
            return NMEA.AppendChecksum(FormattableString.Invariant($"$GPGGA,{timestampUtc.Hour:D2}{timestampUtc.Minute:D2}{timestampUtc.Second:D2}.{timestampUtc.Millisecond:D3},{NMEA.CoordinateToString(lonLat.Y, lonLat.X)},4,17,0.70,7.38,M,15.65,M,1.00,0001"));
        }

        /// <summary>
        /// Example $GPGGA,163823,4521.47,N,07114.02,W,1,03,4.4,27.4,M,-34.0,M,,,*67
        /// $GPGGA,191957.000,3448.931186,N,084555.4,W,1,6,1.3,254,M,0.0,M,0,,   // from the Leader
        /// $GPGGA,191957.000,3448.931186,N,084555.4069,W,1,6,1.3,254,M,0.0,M,0, // from the Leader in a better format
        /// 
        /// $GPGGA,1385500.00,5113.3765056,1228.3131829,4,17,0.7,7.380,M,15.650,M,1.0,0001,
        /// $GPGGA,1385500.00,5113.3765056,1228.3131829,4,17,0.7,7.380,M,15.650,M,1.0,0001,
        /// </summary>
        /// <param name="fields"></param>
        private GGA(string[] fields)
        {
            this.Fields = fields;
            
            // Any malformed or missing field throws here, so a bad line yields an exception rather
            // than null.
            this.Time = NMEA.ParseTime(fields[1]);
            this.Latitude = NMEA.ParseCoordinate(fields[2], fields[3]);
            this.Longitude = NMEA.ParseCoordinate(fields[4], fields[5]);
            GpsQuality = fields[6];
            this.Altitude = Double.Parse(fields[9], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private GGA(string[] fields, bool xformat)
        {
            this.Fields = fields;

            this.Time = NMEA.ParseTime(fields[1]);
            // Two degree digits for latitude, three for longitude: "07114.02" with three gives 71
            // + 14.02/60 = 71.23367.
            this.Latitude = NMEA.ParseCoordinateFixLeft(fields[2], fields[3], 2);
            this.Longitude = NMEA.ParseCoordinateFixLeft(fields[4], fields[5], 3);
            GpsQuality = fields[6];
            this.Altitude = Double.Parse(fields[9], NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
