using Newtonsoft.Json;
using System;
using System.Globalization;

namespace FenneMex.NMEA
{
    /// <summary>
    /// HDT sentence - provides information about the heading.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class HDT
    {
        public const string SENTENCE = "HDT";

        public readonly string[] Fields;
        
        [JsonProperty]
        public double Heading { get; set; }

        [JsonProperty]
        public HeadingType Type { get; set; }

        /// <summary>
        /// Create an HDT from the constituent fields.
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static HDT Create(string[] fields)
        {
            return new HDT(fields);
        }

        /// <summary>
        /// Initialize an HDT from line. See <see cref="Create(string[])"/>.
        /// </summary>
        /// <param name="s">Line, e.g., "$ECHDT,45.3,T*23"</param>
        /// <returns></returns>
        public static HDT Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // For "$ECHDT,45.3,T*23" this gives ["$ECHDT","45.3","T","23"], so the checksum never
            // reaches the type field.
            return new HDT(s.Split(NMEA.Separators));
        }


        public static string LineOf(double headingDeg)
        {
            // Writes the heading with one decimal and type "T", so a line built here parses back
            // as True.
            return NMEA.AppendChecksum(FormattableString.Invariant($"$EC{SENTENCE},{headingDeg:F1},T"));
        }

        private HDT(string[] fields)
        {
            this.Fields = fields;
            // Throws FormatException on an empty heading field rather than returning null.
            Heading = double.Parse(fields[1], CultureInfo.InvariantCulture);
            // Any value other than "T" (any case), including an empty field, is treated as
            // Magnetic.
            Type = (string.Equals(fields[2], "T", StringComparison.OrdinalIgnoreCase)) ? HeadingType.True : HeadingType.Magnetic;
        }


    }
}
