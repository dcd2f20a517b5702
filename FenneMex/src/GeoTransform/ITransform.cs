using System.Windows;

namespace FenneMex.GeoTransform
{
    /// <summary>
    /// A projected coordinate system: GPS points are (longitude, latitude) in degrees, local points
    /// (easting, northing) in metres.
    /// </summary>
    public interface ITransform
    {
        string Name { get; }
        Ellipsoid Ellipsoid { get; }
        int ZoneNumber { get; }
        char ZoneLetter { get; }
        Point GpsToLocal(Point lonlat);
        Point LocalToGps(Point xy);
    }

    public class Ellipsoid
    {
        public static readonly Ellipsoid Wgs84 = new Ellipsoid(6378137.0, 0.00669437999014);
        public static readonly Ellipsoid Grs1980 = new Ellipsoid(6378137.0, 0.00669438002290);

        public double EquatorialRadius { get; }
        public double EccentricitySquared { get; }

        public Ellipsoid(double equatorialRadius, double eccentricitySquared)
        {
            EquatorialRadius = equatorialRadius;
            EccentricitySquared = eccentricitySquared;
        }
    }
}
