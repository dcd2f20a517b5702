/*
 * Projects WGS84 longitude and latitude in degrees to UTM easting and northing in metres, and
 * back, using a series expansion about the central meridian of one fixed zone. The constructor
 * sets the zone number and letter once, and both GpsToLocal and LocalToGps read them. Every point
 * an instance converts is therefore measured from that zone's meridian, even if the point lies in
 * another zone. Static helpers choose the zone number and band letter for a position and parse
 * names such as "UTM35V" into an instance. UTMToLatLon is a separate static inverse that takes the
 * zone number as an argument instead. Points carry longitude or easting in X, and latitude or
 * northing in Y.
 */
using System;
using System.Linq;
using System.Windows;
using WinGeom = System.Windows.Point;

namespace FenneMex.GeoTransform
{
    /// <summary>
    /// Converts UTM to/from local coordinate (lat and lon in WGS84 datum).
    /// </summary>
    public class UTM : ITransform
    {
        //----------
        readonly static double FOURTHPI = Math.PI / 4;

        const double deg2rad = Math.PI / 180;
        const double rad2deg = 180 / Math.PI;

        /// <summary>
        /// Prefix shared by Name and by the parsers, which match it either case-insensitively or
        /// after upper-casing the input.
        /// </summary>
        private const string _UTM = "UTM";

        /// <summary>
        /// Wraps longitudes at or above 180 back into range. For 190, 370/360 truncates to 1,
        /// giving 190 + 180 - 360 - 180 = -170. Values from -180 up to just below 180 have a
        /// quotient of 0 and come back unchanged.
        /// </summary>
        private static double ClampLongitude(double lon)
        {
            return lon + 180.0 - (int)((lon + 180) / 360) * 360.0 - 180.0;
        }

        /// <summary>
        /// Joins zone number and band letter without culture formatting, so zone 35 at latitude
        /// 60.2 gives "35V".
        /// </summary>
        public static string ZoneNameOf(int ZoneNumber, double Lat) => FormattableString.Invariant($"{ZoneNumber}{UTMLetterDesignator(Lat)}");

        /// <summary>
        /// Standard zones are 6 degrees wide, counted from -180. Longitude 24.9 gives 204.9 / 6 =
        /// 34.15, which truncates to 34, plus one gives zone 35. The exceptions below overwrite
        /// this result.
        /// </summary>
        public static int ZoneNumberOf(Point lonlat)
        {
            double Lon = ClampLongitude(lonlat.X);

            int LongZone = (int)(((Lon + 180.0) / 6.0)) + 1;

            // Between 56 and 64 north, longitudes 3 to 12 are moved into zone 32.
            if (lonlat.Y >= 56.0 && lonlat.Y < 64.0 && Lon >= 3.0 && Lon < 12.0)
            {
                LongZone = 32;
            }

            // Special zones for Svalbard
            if (lonlat.Y >= 72.0 && lonlat.Y < 84.0)
            {
                // From 72 to 84 north only zones 31, 33, 35 and 37 are used, spanning 9, 12, 12
                // and 9 degrees. Longitudes outside 0 to 42 keep their standard zone.
                if (Lon >= 0.0 && Lon < 9.0)
                    LongZone = 31;
                else if (Lon >= 9.0 && Lon < 21.0)
                    LongZone = 33;
                else if (Lon >= 21.0 && Lon < 33.0)
                    LongZone = 35;
                else if (Lon >= 33.0 && Lon < 42.0)
                    LongZone = 37;
            }

            return LongZone;
        }

        private static char UTMLetterDesignator(double Lat)
        {
            char LetterDesignator = '\0';

            if ((84 >= Lat) && (Lat >= 72))
                LetterDesignator = 'X';
            else if ((72 > Lat) && (Lat >= 64))
                LetterDesignator = 'W';
            else if ((64 > Lat) && (Lat >= 56))
                LetterDesignator = 'V';
            else if ((56 > Lat) && (Lat >= 48))
                LetterDesignator = 'U';
            else if ((48 > Lat) && (Lat >= 40))
                LetterDesignator = 'T';
            else if ((40 > Lat) && (Lat >= 32))
                LetterDesignator = 'S';
            else if ((32 > Lat) && (Lat >= 24))
                LetterDesignator = 'R';
            else if ((24 > Lat) && (Lat >= 16))
                LetterDesignator = 'Q';
            else if ((16 > Lat) && (Lat >= 8))
                LetterDesignator = 'P';
            else if ((8 > Lat) && (Lat >= 0))
                LetterDesignator = 'N';
            else if ((0 > Lat) && (Lat >= -8))
                LetterDesignator = 'M';
            else if ((-8 > Lat) && (Lat >= -16))
                LetterDesignator = 'L';
            else if ((-16 > Lat) && (Lat >= -24))
                LetterDesignator = 'K';
            else if ((-24 > Lat) && (Lat >= -32))
                LetterDesignator = 'J';
            else if ((-32 > Lat) && (Lat >= -40))
                LetterDesignator = 'H';
            else if ((-40 > Lat) && (Lat >= -48))
                LetterDesignator = 'G';
            else if ((-48 > Lat) && (Lat >= -56))
                LetterDesignator = 'F';
            else if ((-56 > Lat) && (Lat >= -64))
                LetterDesignator = 'E';
            else if ((-64 > Lat) && (Lat >= -72))
                LetterDesignator = 'D';
            else if ((-72 > Lat) && (Lat >= -80))
                LetterDesignator = 'C';
            else {
                // 'Z' is an error flag, the Latitude is outside of the UTM limits
                LetterDesignator = 'Z';
            }

            return LetterDesignator;
        }

        #region ITransform Members

        public string Name => _UTM;

        public Ellipsoid Ellipsoid => Ellipsoid.Wgs84;

        /// <summary>
        /// Fixes the central meridian used by both conversions; only the constructor sets it.
        /// </summary>
        public int ZoneNumber { get; private set; }

        /// <summary>
        /// Only LocalToGps reads this, to decide whether to remove the southern false northing.
        /// </summary>
        public char ZoneLetter { get; private set; }

        /// <summary>
        /// Forward projection relative to the instance's zone, not the input's own zone. Latitude
        /// and longitude are converted to radians before the series terms are computed.
        /// </summary>
        public Point GpsToLocal(Point lonlat)
        {
            double a = Ellipsoid.EquatorialRadius;
            double eccSquared = Ellipsoid.EccentricitySquared;

            // UTM scale factor on the central meridian; it multiplies both easting and northing.
            double k0 = 0.9996;

            double e_prime_sq, N, T, C, A, M;

            double Long = ClampLongitude( lonlat.X );
            double Lat = deg2rad * lonlat.Y;
            double LongRad = deg2rad * Long;

            // Zone 35 gives 34 * 6 - 180 + 3 = 27 degrees.
            double LongOrigin = ((double)ZoneNumber - 1) * 6 - 180 + 3;  // +3 puts origin in middle of zone

            double LongOriginRad = deg2rad * LongOrigin;

            /* Precalculate coefficients */
            e_prime_sq = eccSquared / (1.0 - eccSquared);
            // N is the radius of curvature perpendicular to the meridian, T is tan squared of
            // latitude, C is the second-eccentricity term, and A is the longitude offset from the
            // central meridian scaled by cos(latitude).
            N = a / Math.Sqrt(1.0 - eccSquared * Math.Sin(Lat) * Math.Sin(Lat));
            T = Math.Tan(Lat) * Math.Tan(Lat);
            C = e_prime_sq * Math.Cos(Lat) * Math.Cos(Lat);
            A = Math.Cos(Lat) * (LongRad - LongOriginRad);
            /* Calculate M */
            M = a * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) * Lat - (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * Lat) + (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * Lat) - (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * Lat));

            // M above is the meridian arc length from the equator. Easting is a series in odd
            // powers of A, scaled by k0 and shifted by 500000, so the central meridian sits at
            // 500000 and points west of it stay positive.
            double x =
            (k0 * N * (
                A + (1 - T + C) * A * A * A / 6 + (5 - 18 * T + T * T + 72 * C - 58 * e_prime_sq) * A * A * A * A * A / 120
            ) + 500000.0)
            ;

            // Northing uses even powers of A. On the central meridian A is zero, so y reduces to
            // k0 * M.
            double y = (
                k0 * (
                    M + N * Math.Tan(Lat) * (A * A / 2 + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24 + (61 - 58 * T + T * T + 600 * C - 330 * e_prime_sq) * A * A * A * A * A * A / 720)
                ));

            // The hemisphere offset is chosen by the point's own latitude sign. LocalToGps removes
            // it only when ZoneLetter is below 'N', so southern points round-trip only with
            // letters C to M.
            if (lonlat.Y < 0)
                y = y + 10000000.0;

            return new Point(x, y);
        }

        /// <summary>
        /// Inverse for the same zone, returning longitude in X and latitude in Y, in degrees.
        /// </summary>
        public Point LocalToGps(Point xy)
        {
            // UTMZoneCM
            var k0 = 0.9996;

            var a = Ellipsoid.EquatorialRadius;
            var eccSquared = Ellipsoid.EccentricitySquared;

            // e1 drives the series that turns the rectifying angle into the footpoint latitude.
            double e1 = (1 - Math.Sqrt(1 - eccSquared)) / (1 + Math.Sqrt(1 - eccSquared));

            double y = xy.Y;
            // Letters C to M compare below 'N'; the northern letters and 'Z' do not.
            if (ZoneLetter < 'N') y -= 10000000; // for the True Southern Hemisphere
            // Removes the false easting, so x becomes the signed distance from the central
            // meridian.
            double x = (xy.X - 500000);

            /* Parameters for Central Meridian */
            double LongOrigin = ((double)ZoneNumber - 1) * 6 - 180 + 3;  // +3 puts origin in middle of zone
            double eccPrimeSquared = eccSquared / (1 - eccSquared);

            /* Calculate the Footpoint Latitude */
            double M = y / k0 / (a * (1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256));
            // M here is the northing divided by the arc-length scale, already an angle in radians.
            // The e1 series then converts it into mu, the footpoint latitude.
            double mu = M + (3 * e1 / 2 - 27 * e1 * e1 * e1 / 32) * Math.Sin(2 * M) + (21 * e1 * e1 / 16 - 55 * e1 * e1 * e1 * e1 / 32) * Math.Sin(4 * M) + (151 * e1 * e1 * e1 / 96) * Math.Sin(6 * M);
            double N1 = a / Math.Sqrt(1 - eccSquared * Math.Sin(mu) * Math.Sin(mu));
            double T1 = Math.Tan(mu) * Math.Tan(mu);
            double C1 = eccPrimeSquared * Math.Cos(mu) * Math.Cos(mu);
            double R1 = a * (1 - eccSquared) / Math.Pow(1 - eccSquared * Math.Sin(mu) * Math.Sin(mu), 1.5);
            // Latitude and longitude are built as series in D about the footpoint, so accuracy
            // falls as the distance from the central meridian grows.
            double D = x / (N1 * k0);

            /* Calculate Latitude and Longitude */
            double lat = mu - N1 * Math.Tan(mu) / R1 *
                (D * D / 2 -
                    (5 + 3 * T1 + 10 * C1 - 4 * C1 * C1 - 9 * eccPrimeSquared) * D * D * D * D / 24 +
                    (61 + 90 * T1 + 298 * C1 + 45 * T1 * T1 - 252 * eccPrimeSquared - 3 * C1 * C1) *
                    D * D * D * D * D * D / 720);
            lat *= rad2deg;

            double lon = (D - (1 + 2 * T1 + C1) * D * D * D / 6 + (5 - 2 * C1 + 28 * T1 - 3 * C1 * C1 + 8 * eccPrimeSquared + 24 * T1 * T1) * D * D * D * D * D / 120) / Math.Cos(mu);
            // The offset is added to the zone's central meridian, and the result is not passed
            // through ClampLongitude.
            lon = LongOrigin + rad2deg * lon;

            return new Point(lon, lat);
        }

        #endregion

        #region Peruusta taalta - Repaired South

        /// <summary>
        /// Independent inverse that ignores instance state and takes the zone explicitly. Because B
        /// is zero, no false northing is removed and Northing is used as a distance from the
        /// equator.
        /// </summary>
        static public Point UTMToLatLon(Point xy, int ZoneNumber)
        {
            double sm_a = 6378137.0;
            double sm_Geor = 1.0 / 298.257223563;
            double UTMScaleFactor = 0.9996;

            var Easting = xy.X;
            var Northing = xy.Y;

            var B = 0 * sm_Geor;
            var FE = 500000.0;

            // n is the third flattening, f / (2 - f), computed from the WGS84 flattening.
            var flatt = sm_Geor / (2 - sm_Geor);
            var n = flatt;
            // With the zero-multiplied terms this reduces to a / (1 + n).
            var rectToSphrMeters = (sm_a * (1 + 0 * Math.Pow(n, 2) + 0 * Math.Pow(n, 4) + 0 * Math.Pow(n, 6) + 0 * Math.Pow(n, 8) + 0 * Math.Pow(n, 10))) / (1 + n);
            // Among h1 to h10 only the n/2 term of h1 is nonzero; every other term is multiplied
            // by zero.
            var h1 = ((n / 2)) - ((0 * Math.Pow(n, 2))) + ((0 * Math.Pow(n, 3))) - ((0 * Math.Pow(n, 4))) - ((0 * Math.Pow(n, 5))) + ((0 * Math.Pow(n, 6))) - ((0 * Math.Pow(n, 7))) + ((0 * Math.Pow(n, 8))) - ((0 * Math.Pow(n, 9))) + ((0 * Math.Pow(n, 10)));
            var h2 = ((0 * Math.Pow(n, 2)) + ((0 * Math.Pow(n, 3))) - ((0 * Math.Pow(n, 4))) + ((0 * Math.Pow(n, 5))) - ((0 * Math.Pow(n, 6))) + ((0 * Math.Pow(n, 7))) + ((0 * Math.Pow(n, 8))) - ((0 * Math.Pow(n, 9))) + ((0 * Math.Pow(n, 10))));
            var h3 = ((0 * Math.Pow(n, 3))) - ((0 * Math.Pow(n, 4))) - ((0 * Math.Pow(n, 5))) + ((0 * Math.Pow(n, 6))) + ((0 * Math.Pow(n, 7))) - ((0 * Math.Pow(n, 8))) + ((0 * Math.Pow(n, 9))) - ((0 * Math.Pow(n, 10)));
            var h4 = ((0 * Math.Pow(n, 4))) - ((0 * Math.Pow(n, 5))) - ((0 * Math.Pow(n, 6))) + ((0 * Math.Pow(n, 7))) + ((0 * Math.Pow(n, 8))) - ((0 * Math.Pow(n, 9))) - ((0 * Math.Pow(n, 10)));
            var h5 = ((0 * Math.Pow(n, 5))) - ((0 * Math.Pow(n, 6))) - ((0 * Math.Pow(n, 7))) + ((0 * Math.Pow(n, 8))) + ((0 * Math.Pow(n, 9))) - ((0 * Math.Pow(n, 10)));
            var h6 = ((0 * Math.Pow(n, 6))) - ((0 * Math.Pow(n, 7))) - ((0 * Math.Pow(n, 8))) + ((0 * Math.Pow(n, 9))) + ((0 * Math.Pow(n, 10)));
            var h7 = ((0 * Math.Pow(n, 7))) - ((0 * Math.Pow(n, 8))) - ((0 * Math.Pow(n, 9))) + ((0 * Math.Pow(n, 10)));
            var h8 = ((0 * Math.Pow(n, 8))) - ((0 * Math.Pow(n, 9))) - ((0 * Math.Pow(n, 10)));
            var h9 = ((0 * Math.Pow(n, 9))) - ((0 * Math.Pow(n, 10)));
            var h10 = ((0 * Math.Pow(n, 10)));
            var a9 = ((2 * n) - ((0 * Math.Pow(n, 2))) - ((2 * Math.Pow(n, 3))));
            var a10 = (((2 * Math.Pow(n, 2))) - ((1 * Math.Pow(n, 3))));
            var a11 = ((3 * Math.Pow(n, 3)));

            // xi and eta are northing and easting, with the false easting removed, normalised by
            // the scaled radius.
            var xi = (Northing - B) / (UTMScaleFactor * rectToSphrMeters);
            var eta = (Easting - FE) / (UTMScaleFactor * rectToSphrMeters);

            var xip = xi - (h1 * Math.Sin(2 * xi) * Math.Cosh(2 * eta) + h2 * Math.Sin(4 * xi) * Math.Cosh(4 * eta) + h3 * Math.Sin(6 * xi) * Math.Cosh(6 * eta) + h4 * Math.Sin(8 * xi) * Math.Cosh(8 * eta) + h5 * Math.Sin(10 * xi) * Math.Cosh(10 * eta) + h6 * Math.Sin(12 * xi) * Math.Cosh(12 * eta) + h7 * Math.Sin(14 * xi) * Math.Cosh(14 * eta) + h8 * Math.Sin(16 * xi) * Math.Cosh(16 * eta) + h9 * Math.Sin(18 * xi) * Math.Cosh(18 * eta) + h10 * Math.Sin(20 * xi) * Math.Cosh(20 * eta));
            // etap sums only up to h3 while xip sums up to h10, but with the zero coefficients
            // both reduce to the h1 term.
            var etap = eta - (h1 * Math.Cos(2 * xi) * Math.Sinh(2 * eta) + h2 * Math.Cos(4 * xi) * Math.Sinh(4 * eta) + h3 * Math.Cos(6 * xi) * Math.Sinh(6 * eta));

            var sinSinhRatio = Math.Sin(xip) / Math.Cosh(etap);

            // Yields the conformal latitude; the a9 to a11 series then converts it to geodetic
            // latitude in degrees.
            var phiLat = Math.Asin(sinSinhRatio);

            var phiLatDeg = (phiLat + (a9 * Math.Sin((2 * phiLat))) + (a10 * Math.Sin((4 * phiLat))) + (a11 * Math.Sin((6 * phiLat)))) * rad2deg;
            // Zone 35 gives 210 - 183 = 27 degrees for the central meridian, before the atan
            // offset is added.
            var deltaLon = ZoneNumber * 6 * deg2rad - 183 * deg2rad + Math.Atan(Math.Sinh(etap) / Math.Cos(xip));
            return new Point(deltaLon * rad2deg, phiLatDeg);
        }

        #endregion

        #region Release

        /// <summary>
        /// The zone letter is stored without validation.
        /// </summary>
        public UTM( int zoneNumber, char zoneLetter )
        {
            ZoneNumber = zoneNumber;
            ZoneLetter = zoneLetter;
        }

        /// <summary>
        /// Case-insensitive prefix test; surrounding whitespace is not trimmed.
        /// </summary>
        static public bool IsUTM(string cs)
        {
            return cs.StartsWith(_UTM, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads digits directly after the prefix and then requires exactly one character after
        /// them. "UTM35V" yields 35, while "UTM35" and "UTM35VX" throw ApplicationException.
        /// </summary>
        static public int ZoneNumberOfUtm(string cs)
        {
            if (!cs.StartsWith( _UTM, StringComparison.OrdinalIgnoreCase ))
                throw new ApplicationException( FormattableString.Invariant( $"Invalid UTM zone {cs}" ) );

            var n = 0;
            var start = _UTM.Length;
            for (; start < cs.Length; start++)
            {
                var c = cs[start];
                if (!Char.IsDigit( c ))
                    break;
                n = n * 10 + (c - '0');
            }

            if (start + 1 != cs.Length)
                throw new ApplicationException( FormattableString.Invariant( $"Invalid UTM coordinate system: {cs}" ) );

            return n;
        }

        public static UTM CreateFromCoordinateSystem(string cs )
        {
            // Trims and upper-cases before calling ZoneNumberOfUtm, which does not trim, so "
            // utm35v " is accepted here. Input without the prefix returns null, and the last
            // character becomes ZoneLetter.
            var u = cs.Trim().ToUpperInvariant();

            if (!u.StartsWith( _UTM ))
                return null;

            return new UTM(UTM.ZoneNumberOfUtm(u), u.Last());
        }
        #endregion
    }
}
