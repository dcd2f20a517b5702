using Newtonsoft.Json;
using System;

namespace FenneMex.NMEA
{
    /// <summary>
    /// GLL sentence class
    /// </summary>
    public class GLL
    {
        public const string SENTENCE = "GLL";
        public readonly string[] Fields;
        public double Latitude;
        public double Longitude;

        /// <summary>
        /// Initialize a GLL sentence class from a GLL string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static GLL Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            string[] fields = s.Split(NMEA.Separators);

            GLL gll = new GLL(fields);
            // Unlike the other sentences, GLL fields start with latitude at index 1 because there
            // is no time before it.
            gll.Latitude = NMEA.ParseCoordinate(fields[1], fields[2]);
            gll.Longitude = NMEA.ParseCoordinate(fields[3], fields[4]);

            return gll;
        }

        private GLL(string[] fields)
        {
            this.Fields = fields;
        }
    }
}
