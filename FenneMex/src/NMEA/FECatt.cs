using FenneMex.U;
using System;
using System.Text;

namespace FenneMex.NMEA
{
    /// <summary>
    /// Attitude sentence with heading, pitch and roll in degrees.
    /// </summary>
    public class FECatt
    {
        public const string SENTENCE = "FEC";
        public const string SUBSENTENCE = "GPatt";
        // Always 5 fields:

        public readonly string[] Fields;
        // ['FEC', 'GPatt', 346.7, -2.9,           0.1]
        public readonly double Heading;// 346.7
        public readonly double Pitch;  //  -2.9 (forward and down is positiv)
        public readonly double Roll;   //   0.1

        public static FECatt Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return null; }
            // Fewer than five fields throws out of range rather than returning null.
            var fields = s.Split(NMEA.Separators);
            // Only the subsentence is checked, not the talker field.
            if (fields[1] != SUBSENTENCE) { return null; }

            return new FECatt(fields);
        }
        private FECatt(string[] fields)
        {
            this.Fields = fields;
            this.Heading = fields[2].ParseFloat();
            this.Pitch = fields[3].ParseFloat();
            this.Roll = fields[4].ParseFloat();
        }

        /// <summary>
        /// Report attitude via NMEA sentence, for example:
        /// "$PFEC,GPatt,346.7,-2.9,0.1*6A".
        /// </summary>
        /// <param name="heading">Degrees relative to true north.</param>
        /// <param name="pitch">Degrees, forward and down is positiv.</param>
        /// <param name="roll">Degrees, and down is positiv.</param>
        public static string ToNmeaLine(double? heading = null, double? pitch = null, double? roll = null)
        {
            var sb = new StringBuilder();
            void AddCommaAddFieldIfAny(double? v)
            {
                sb.Append(',');
                if (v.HasValue)
                {
                    sb.Append(v.Value.FloatToString("F3"));
                }
            }
            sb.Append("$PFEC,GPatt");
            AddCommaAddFieldIfAny(heading);
            AddCommaAddFieldIfAny(pitch);
            AddCommaAddFieldIfAny(roll);
            return sb.ToString();
        }
    }

}
