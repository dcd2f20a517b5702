/*
 * Converts between longitude/latitude in degrees (X, Y) and LKS94 plane coordinates (easting X,
 * northing Y) using series expansions around the meridian at 24 degrees, with scale factor 0.9998
 * and easting offset 500000. GpsToLocal builds easting from odd powers of the longitude
 * difference, and northing from a meridian arc series plus even-power terms. LocalToGps first
 * estimates a latitude from northing alone, then corrects it and derives longitude from series in
 * scaled easting. Both methods keep no state, so the shared instance returned by Create can be
 * used freely.
 */
using System;
using Math = System.Math;
using System.Windows;

namespace FenneMex.GeoTransform
{
    public class LKS94 : ITransform
    {
        /// <summary>
        /// The single instance handed out by Create. The public constructor can still make others,
        /// and they behave the same because no instance state changes.
        /// </summary>
        static private readonly LKS94 _Instance = new LKS94();

        const double FOURTHPI = Math.PI / 4.0;
        readonly double deg2rad = Math.PI / 180.0;
        readonly double rad2deg = 180.0 / Math.PI;

        static private double ClampLongitude(double lon) { return lon + 180d - (int)((lon + 180d) / 360d) * 360 - 180d; }

        #region ITransform

        public string Name { get { return "LKS94"; } }

        public Ellipsoid Ellipsoid { get { return Ellipsoid.Grs1980; } }

        public int ZoneNumber { get; private set; }

        public char ZoneLetter { get; private set; }

        public Point GpsToLocal(Point lonlat)
        {
            // Both outputs are divided by iVsoor, so with 1 they pass through unchanged.
            int iVsoor = 1;
            // L is the latitude, taken from Y, in radians.
            double L = deg2rad * lonlat.Y; // Lat: y-koordinaat + suun
            // Longitude difference from the 24 degree meridian in radians; for example, 25 degrees
            // gives about 0.01745.
            double b2 = deg2rad * (lonlat.X - 24.0);
            double t = Math.Tan(L);
            double cosE = Math.Cos(L);
            double SF = Math.Sin(L);
            // TN and RTP depend only on latitude through SF. Their ratio TT feeds the higher-order
            // correction terms below.
            double TN = 6335439.3272928195 / Math.Pow(1.0 - 0.006694379990141316 * SF * SF, 1.5);
            double RTP = 6378137.0 / Math.Sqrt(1.0 - 0.006694379990141316 * SF * SF);
            double TT = RTP / TN;
            // AA0 to AA4 are the coefficients of the sine series in S. S is scaled by 6378137 and
            // gives the arc distance along the meridian that serves as the base northing.
            double AA0 = 0.9983243043123029 - 5.0 * Math.Pow(0.006694379990141316, 3) / 256.0;
            double AA1 = 0.375 * (0.006705583671004416 + 15.0 * Math.Pow(0.006694379990141316, 3) / 128.0);
            double AA2 = 0.05859375 * (4.4814723452404443E-5 + 3.0 * Math.Pow(0.006694379990141316, 3) / 4.0);
            double AA4 = 35.0 * Math.Pow(0.006694379990141316, 3) / 3072.0;
            double S = 6378137.0 * (AA0 * L - AA1 * Math.Sin(2.0 * L) + AA2 * Math.Sin(4.0 * L) - AA4 * Math.Sin(6.0 * L));
            // V, LL and N are corrections of order b2 squared, fourth and sixth power to the
            // first-order easting term.
            double V = b2 * b2 / 6.0 * cosE * cosE * (TT - t * t);
            double LL = Math.Pow(b2, 4) / 120.0 * Math.Pow(cosE, 4) * (4.0 * Math.Pow(TT, 3) * (1.0 - 6.0 * t * t) + TT * TT * (1.0 + 8.0 * t * t) - TT * 2 * t * t + Math.Pow(t, 4));
            double N = Math.Pow(b2, 6) / 5040.0 * Math.Pow(cosE, 6) * (61.0 - 479.0 * t * t + 179.0 * Math.Pow(t, 4) - Math.Pow(t, 6));
            // Distance east of the central meridian, scaled by 0.9998; it is negative west of 24
            // degrees.
            double YLC = 0.9998 * RTP * b2 * cosE * (1.0 + V + LL + N);
            // Adding 500000 keeps western points positive. At longitude 24, b2 is 0, so YLC is 0
            // and XLC is exactly 500000.
            double XLC = 500000.0 + YLC / iVsoor;
            // AT to AT4 use even powers of b2. They all vanish on the central meridian, where the
            // northing becomes 0.9998 * S.
            double AT = b2 * b2 / 2.0 * RTP * SF * cosE;
            double AT2 = Math.Pow(b2, 4) / 24.0 * RTP * SF * Math.Pow(cosE, 3) * (4.0 * TT * TT + TT - t * t);
            double AT3 = Math.Pow(b2, 6) / 720.0 * RTP * SF * Math.Pow(cosE, 5) * (8.0 * Math.Pow(TT, 4) * (11.0 - 24.0 * t * t) - 28.0 * Math.Pow(TT, 3) * (1.0 - 6.0 * t * t) + TT * TT * (1.0 - 32.0 * t * t) - TT * 2 * t * t + Math.Pow(t, 4));
            double AT4 = Math.Pow(b2, 8) / 40320.0 * RTP * SF * Math.Pow(cosE, 7) * (1385.0 - 3111.0 * t * t + 543.0 * Math.Pow(t, 4) - Math.Pow(t, 6));
            double YLA = 0.9998 * (S + AT + AT2 + AT3 + AT4) / iVsoor;

            return new Point(XLC, YLA);
        }

        public Point LocalToGps(Point xy)
        {
            // n and eps2 set up the inverse meridian arc. Because eps2 includes deg2rad, dividing
            // northing by it below yields an angle.
            double n = 0.0016792203863837205;
            double eps2 = 6.378137E+6 * (1.0 - n) * (1.0 - n * n) * (1.0 + 2.25 * n * n + 3.984375 * Math.Pow(n, 4)) * deg2rad;
            // Northing has no false offset; easting has 500000 removed, so Mai2 is signed distance
            // from the central meridian.
            double Min2 = (xy.Y - 0.0) * 1.0;
            double Mai2 = (xy.X - 500000.0) * 1.0;
            // Äärmuspunkti L kalkuleerimine
            double L_l = Min2 / 0.9998 * Math.PI / (180.0 * eps2);
            // L_l turns northing, unscaled by 0.9998, into a first latitude estimate. L_a refines
            // it with a sine series into the latitude whose meridian arc matches the northing.
            double L_a = L_l + (3.0 * n / 2.0 - 27.0 * Math.Pow(n, 3) / 32.0) * Math.Sin(2 * L_l) + (21 * n * n / 16.0 - 55 * Math.Pow(n, 4) / 32.0) * Math.Sin(4 * L_l) + (151 * Math.Pow(n, 3) / 96.0) * Math.Sin(6 * L_l) + (1097 * Math.Pow(n, 4) / 512.0) * Math.Sin(8 * L_l);
            double TN = 6335439.3272928195 / Math.Pow(1.0 - 0.006694379990141316 * Math.Sin(L_a) * Math.Sin(L_a), 1.5);
            double RTP = 6378137.0 / Math.Sqrt(1.0 - 0.006694379990141316 * Math.Sin(L_a) * Math.Sin(L_a));
            double TT = RTP / TN;
            double t = Math.Tan(L_a);
            // s is easting as a dimensionless ratio to the scaled radius at L_a. The series below
            // are in odd powers of s for longitude and even powers for latitude.
            double s = Mai2 / (0.9998 * RTP);
            double b1 = (t / (0.9998 * TN)) * ((Mai2 * s / 2.0));
            double b2 = (t / (0.9998 * TN)) * (Mai2 * Math.Pow(s, 3) / 24.0) * (-4.0 * TT * TT + 9.0 * (TT * (1.0 - t * t)) + 12.0 * (t * t));
            double b3 = (t / (0.9998 * TN)) * (Mai2 * Math.Pow(s, 5) / 720.0) * (8.0 * Math.Pow(TT, 4) * (11.0 - 24.0 * (t * t)) - 12.0 * Math.Pow(TT, 3) * (21.0 - 71.0 * (t * t)) + 15.0 * (TT * TT) * (15.0 - 98.0 * (t * t) + 15.0 * (Math.Pow(t, 4)))
                + 180.0 * (TT * (5.0 * (t * t) - 3.0 * Math.Pow(t, 4))) + 360.0 * (Math.Pow(t, 4)));
            double b4 = (t / (0.9998 * TN)) * (Mai2 * Math.Pow(s, 7) / 40320.0) * (1385.0 + 3633.0 * (t * t) + 4095.0 * Math.Pow(t, 4) + 1575.0 * Math.Pow(t, 6));
            // The latitude corrections b1 to b4 alternate in sign. With easting 500000, s is 0,
            // every term is 0, and lat equals L_a.
            double L2 = L_a - b1 + b2 - b3 + b4;
            double lat = rad2deg * L2;
            // d1 is 1/cos(L_a), which grows without bound as L_a nears either pole.
            double d1 = 1.0 / Math.Cos(L_a);
            double g1 = s * d1;
            double g2 = Math.Pow(s, 3) / 6.0 * d1 * (TT + 2.0 * (t * t));
            double g3 = Math.Pow(s, 5) / 120.0 * d1 * (-4.0 * Math.Pow(TT, 3) * (1.0 - 6.0 * (t * t)) + TT * TT * (9.0 - 68.0 * (t * t)) + 72.0 * TT * (t * t) + 24.0 * Math.Pow(t, 4));
            double g4 = Math.Pow(s, 7) / 5040.0 * d1 * (61.0 + 662.0 * (t * t) + 1320.0 * Math.Pow(t, 4) + 720.0 * Math.Pow(t, 6));
            // Longitude offset from 24 degrees in radians; zero when easting is 500000.
            double L3 = g1 - g2 + g3 - g4;
            double lon = 24.0 + rad2deg * L3; // kuna geograafilise pikkuskraadid algavad 24 kraadist 
            return new Point(lon, lat);
        }

        #endregion

        // constructors

        public LKS94() { }

        /// <summary>
        /// The name is trimmed and compared ignoring case. A null argument throws on Trim instead
        /// of returning null.
        /// </summary>
        static public LKS94 Create(string cs)
        {
            if (String.Equals(cs.Trim(), "LKS94", StringComparison.OrdinalIgnoreCase))
            {
                return _Instance;
            }
            else
            {
                return null;
            }
        }
    }
}
