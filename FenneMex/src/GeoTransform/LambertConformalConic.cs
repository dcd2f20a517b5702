/*
 * Implements a Lambert conformal conic projection with two standard parallels, on the ellipsoid
 * given by the a and F constants. The constructor converts its parameters to radians and
 * precomputes the cone constant n, the scale FF and the radius p0 at the origin latitude,
 * separately for each direction; GpsToLocal and LocalToGps only read these. Points hold
 * longitude/easting in X and latitude/northing in Y. Two factory methods supply fixed parameter
 * sets.
 */
using System;
using System.Windows;
using Math = System.Math;

namespace FenneMex.GeoTransform
{
    public struct LambertConformalConic
    {
        const double deg2rad = Math.PI / 180.0;
        const double rad2deg = 180.0 / Math.PI;

        const double a = 6378137; // Major semi-axis (a) [meters]
        const double F = 1.0 / 298.257223563; // Flattening (f)
        const double ESQ = (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563); // 1st eccentricity^2 (ESQ)
        const double ESQ2 = (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563); // 4th Power of 1st eccentricity^2 (ESQ2)
        const double ESQ3 = (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563); // 6th Power of 1st eccentricity^2 (ESQ3)
        const double ESQ4 = (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563) * (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563); // 8th Power of 1st eccentricity^2 (ESQ4)
        /// <summary>
        /// Coefficients of the sine series in LocalToGps that turn the intermediate latitude psi2
        /// into the final latitude.
        /// </summary>
        const double F2u = 0.0033565514853524606;
        const double F4u = 6.5718727752991235e-06;
        const double F6u = 1.764564364680243e-08;
        const double F8u = 5.328478549061745e-11;

        /// <summary>
        /// B1 and B2 are the standard parallels, B0 the latitude of origin and L0 the central
        /// meridian, all in radians.
        /// </summary>
        readonly double B1;
        readonly double B2;
        readonly double B0;
        readonly double L0;

        /// <summary>
        /// Added to easting and northing on output and subtracted on input.
        /// </summary>
        readonly double FE;
        readonly double FN;

        const double er = (2.0 * 1.0 / 298.257223563 - 1.0 / 298.257223563 / 298.257223563); // 1st eccentricity^2 of the ellipsoid

        readonly double Sin_B1;
        readonly double Sin_B2;
        readonly double Sin_B0;

        readonly double TmpToLocal_t1;
        readonly double TmpToLocal_t2;
        readonly double TmpToLocal_t0;
        readonly double TmpToLocal_m1;
        readonly double TmpToLocal_m2;
        readonly double TmpToLocal_n;
        readonly double TmpToLocal_FF;
        readonly double TmpToLocal_p0;

        readonly double TmpToGps_t0;
        readonly double TmpToGps_t1;
        readonly double TmpToGps_t2;
        readonly double TmpToGps_m1;
        readonly double TmpToGps_m2;
        readonly double TmpToGps_n1;
        readonly double TmpToGps_FF;
        readonly double TmpToGps_p0;


        /// <summary>
        /// static readonly rather than const because Math.Sqrt cannot appear in a constant
        /// expression. It is set before any constructor runs, so every t value below can use it.
        /// </summary>
        static readonly double e = Math.Sqrt(ESQ);

        public LambertConformalConic(
            double standardParallel1Deg,
            double standardParallel2Deg,
            double latitudeOfOriginDeg,
            double centralMeridianDeg,
            double falseEasting,
            double falseNorthing)
        {
            B1 = standardParallel1Deg * deg2rad;
            B2 = standardParallel2Deg * deg2rad;
            B0 = latitudeOfOriginDeg * deg2rad;
            L0 = centralMeridianDeg * deg2rad;

            FE = falseEasting;
            FN = falseNorthing;

            // Constants for the transform to local
            Sin_B1 = Math.Sin(B1);
            Sin_B2 = Math.Sin(B2);
            Sin_B0 = Math.Sin(B0);

            // t shrinks toward 0 as latitude nears 90 degrees; at -90 degrees the division by 1 +
            // sin becomes division by zero.
            TmpToLocal_t1 = Math.Sqrt((1.0 - Sin_B1) / (1.0 + Sin_B1) * Math.Pow((1.0 + e * Sin_B1) / (1.0 - e * Sin_B1), e));
            TmpToLocal_t2 = Math.Sqrt((1.0 - Sin_B2) / (1.0 + Sin_B2) * Math.Pow((1.0 + e * Sin_B2) / (1.0 - e * Sin_B2), e));
            TmpToLocal_t0 = Math.Sqrt((1.0 - Sin_B0) / (1.0 + Sin_B0) * Math.Pow((1.0 + e * Sin_B0) / (1.0 - e * Sin_B0), e));

            TmpToLocal_m1 = Math.Cos(B1) / Math.Sqrt(1.0 - ESQ * Sin_B1 * Sin_B1);
            TmpToLocal_m2 = Math.Cos(B2) / Math.Sqrt(1.0 - ESQ * Sin_B2 * Sin_B2);

            // The cone constant comes from the log ratio at the two parallels. If they are equal,
            // both differences are 0 and n is NaN.
            TmpToLocal_n = (Math.Log(TmpToLocal_m1) - Math.Log(TmpToLocal_m2)) / (Math.Log(TmpToLocal_t1) - Math.Log(TmpToLocal_t2));

            TmpToLocal_FF = TmpToLocal_m1 / (TmpToLocal_n * Math.Pow(TmpToLocal_t1, TmpToLocal_n));
            // p0 is the cone radius at the origin latitude. Northing is measured relative to it.
            TmpToLocal_p0 = a * TmpToLocal_FF * Math.Pow(TmpToLocal_t0, TmpToLocal_n);

            // Constants for the transform to gps
            TmpToGps_t0 = Math.Sqrt((1.0 - Math.Sin(B0)) / (1.0 + Math.Sin(B0)) * Math.Pow((1.0 + e * Math.Sin(B0)) / (1.0 - e * Math.Sin(B0)), e));
            TmpToGps_t1 = Math.Sqrt((1.0 - Math.Sin(B1)) / (1.0 + Math.Sin(B1)) * Math.Pow((1.0 + e * Math.Sin(B1)) / (1.0 - e * Math.Sin(B1)), e));
            TmpToGps_t2 = Math.Sqrt((1.0 - Math.Sin(B2)) / (1.0 + Math.Sin(B2)) * Math.Pow((1.0 + e * Math.Sin(B2)) / (1.0 - e * Math.Sin(B2)), e));

            TmpToGps_m1 = Math.Cos(B1) / Math.Sqrt(1.0 - ESQ * Math.Sin(B1) * Math.Sin(B1));
            TmpToGps_m2 = Math.Cos(B2) / Math.Sqrt(1.0 - ESQ * Math.Sin(B2) * Math.Sin(B2));
            TmpToGps_n1 = (Math.Log(TmpToGps_m1) - Math.Log(TmpToGps_m2)) / (Math.Log(TmpToGps_t1) - Math.Log(TmpToGps_t2));
            TmpToGps_FF = TmpToGps_m1 / (TmpToGps_n1 * Math.Pow(TmpToGps_t1, TmpToGps_n1));
            TmpToGps_p0 = a * TmpToGps_FF * Math.Pow(TmpToGps_t0, TmpToGps_n1);
        }

        public static LambertConformalConic CreateLEST97()
        {
            // EST97 parallels are 59 degrees 20 minutes and 58 degrees, and the central meridian
            // is 24. A point at the origin latitude on that meridian maps to (500000, 6375000).
            return new LambertConformalConic(
                                standardParallel1Deg: 59.333333333333336,
                                standardParallel2Deg: 58,
                                latitudeOfOriginDeg: 57.51755393,
                                centralMeridianDeg: 24,
                                falseEasting: 500000.0,
                                falseNorthing: 6375000.0);
        }

        public static LambertConformalConic CreateBGS2005()
        {
            return new LambertConformalConic(
                                standardParallel1Deg: 42,
                                standardParallel2Deg: 43.333333333333336,
                                latitudeOfOriginDeg: 42.6678756833,
                                centralMeridianDeg: 25.5,
                                falseEasting: 500000.0,
                                falseNorthing: 4725824.3591);
        }

        public Point GpsToLocal(Point lonlat)
        {
            double B = lonlat.Y * deg2rad; // input latitude
            double L = lonlat.X * deg2rad; // input longitude
            double Sin_B = Math.Sin(B);

            // Same t function as in the constructor, evaluated at the input latitude.
            double t = Math.Sqrt((1.0 - Sin_B) / (1.0 + Sin_B) * Math.Pow((1.0 + e * Sin_B) / (1.0 - e * Sin_B), e));

            // The angle around the cone apex grows with the longitude difference times n; it is
            // zero on the central meridian.
            double n_diff_lon = TmpToLocal_n * (L - L0);
            double xGamma = a * TmpToLocal_FF * Math.Pow(t, TmpToLocal_n);

            // At the origin latitude, xGamma equals p0. On the central meridian the cosine is 1,
            // so the northing is exactly FN there.
            double x = TmpToLocal_p0 - xGamma * Math.Cos(n_diff_lon) + FN;
            double y = xGamma * Math.Sin(n_diff_lon) + FE;
            // Swapped so that X carries easting and Y northing.
            return new Point(y, x);
        }

        public Point LocalToGps(Point xy)
        {
            // X is the northing offset and Y the easting offset, the reverse of Point's order.
            double X = xy.Y - FN;
            double Y = xy.X - FE;
            // Inverts xGamma = a * FF * t^n: the distance from the apex, divided by a * FF, is
            // raised to 1/n to recover t.
            double t1 = Math.Pow(Math.Sqrt(Y * Y + (TmpToGps_p0 - X) * (TmpToGps_p0 - X)) / (a * TmpToGps_FF), 1.0 / TmpToGps_n1);

            // Uses Atan of the ratio, not Atan2, so the angle is taken from that ratio alone and
            // divided by n before adding L0.
            double GAMA = Math.Atan(Y / (TmpToGps_p0 - X)) / TmpToGps_n1 + L0;

            // Inverts t1 to an intermediate latitude psi2. The next line's series corrects psi2 to
            // the latitude fi.
            double psi2 = 1.5707963267948966 - 2.0 * Math.Atan(t1);

            double fi = psi2 + F2u * Math.Sin(2.0 * psi2) + F4u * Math.Sin(4.0 * psi2) + F6u * Math.Sin(6.0 * psi2) + F8u * Math.Sin(8.0 * psi2);

            // Result is longitude in X and latitude in Y, in degrees.
            return new Point(
                GAMA * rad2deg,
                fi * rad2deg);
        }
    }
}
