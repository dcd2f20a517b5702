using System;
using System.Linq;
using System.Windows;
using WinGeom = System.Windows.Point;

namespace FenneMex.GeoTransform
{
    /// <summary>
    /// Converts Web Mercator to/from local coordinate (lat and lon in WGS84 datum).
    /// </summary>
    public class WebMercator : ITransform
    {
        //----------
        readonly int EarthRadius = 6378137;
        /// <summary>
        /// pi * 6378137, about 20037508.34 m, half the equator's length on the sphere. It maps to
        /// 180 degrees.
        /// </summary>
        readonly double OriginShift = 2 * Math.PI * 6378137 / 2.0;

        static readonly string[] Names = { "EPSG:900913", "EPSG:3785", "WebMercator" };
        /// <summary>
        /// One shared instance serves every caller. ZoneNumber and ZoneLetter are never set, so
        /// they stay 0 and '\0'.
        /// </summary>
        static readonly WebMercator _Instance = new WebMercator();

        #region ITransform Members

        public string Name => "WebMercator";

        public Ellipsoid Ellipsoid => Ellipsoid.Wgs84;

        public int ZoneNumber { get; private set; }

        public char ZoneLetter { get; private set; }

        /// <summary>
        /// Spherical formula with radius 6378137. Latitude 85.05112878 maps to about 20037508.34,
        /// giving a square map. At +-90 the logarithm diverges.
        /// </summary>
        public Point GpsToLocal(Point lonlat)
        {
            // Convert origin shift from [-20037508.34,20037508.34] to [-180,180] with the proportion 1 to sphere radius in meters
            var x = lonlat.X * OriginShift / 180;
            // Convert origin shift from [-20037508.34,20037508.34] to [-85.05112878,85.05112878] with the proportion 1 to SphereRadiusInMeters
            var y = Math.Log(Math.Tan((90 + lonlat.Y) * Math.PI / 360)) / deg2rad * OriginShift / 180;
            return new Point(x, y);
        }

        /// <summary>
        /// Inverse of GpsToLocal. The exp/atan form keeps any Y inside (-90, 90).
        /// </summary>
        public Point LocalToGps(Point m)
        {
            // Convert origin shift from [0,EarthRadius*2*PI] to [-180,180] with the proportion 1 to SphereRadiusInMeters
            var lon = (m.X / OriginShift) * 180;
            // Convert origin shift from [0,EarthRadius*2*PI] to [-85.05112878,85.05112878] with the proportion 1 to SphereRadiusInMeters
            var lat = rad2deg * ((2 * Math.Atan(Math.Exp((m.Y / OriginShift) * Math.PI)) - (Math.PI / 2.0)));
            return new Point(lon, lat);
        }

        const double PI = Math.PI;
        const double deg2rad = PI / 180;
        const double rad2deg = 180 / PI;

        #endregion

        #region Release

        public static WebMercator Instance => _Instance;

        /// <summary>
        /// The name is trimmed and matched against Names, ignoring case. Unknown names give null.
        /// Every match returns the same shared instance.
        /// </summary>
        public static WebMercator Create( string projectionName )
        {
            var u = projectionName.Trim();
            if (Names.FirstOrDefault( n => String.Equals( u, n, StringComparison.OrdinalIgnoreCase ) ) == null)
                return null;

            return _Instance;
        }

        public static WebMercator Create()
        {
            return _Instance;
        }
        #endregion
    }
}
