/*
 * Exposes one shared EST97 transform whose conversions both go to a single static Lambert
 * conformal conic projection built by CreateLEST97. Create(string) returns that instance on a name
 * match and null otherwise, so TransformFactory can try the next system.
 */
using System;

namespace FenneMex.GeoTransform
{
    public class EST97 : ITransform
    {
        public const string MapServerName = "EST97";
        public const string EpsgName = "EPSG:3301";

        #region ITransform

        public string Name { get { return MapServerName; } }

        public Ellipsoid Ellipsoid => Ellipsoid.Wgs84;

        public int ZoneNumber { get; private set; }

        public char ZoneLetter { get; private set; }

        /// <summary>
        /// Built once per type and shared by all callers; the projection only reads readonly values
        /// precomputed in its constructor.
        /// </summary>
        static readonly LambertConformalConic _EST97 = LambertConformalConic.CreateLEST97();

        public System.Windows.Point GpsToLocal(System.Windows.Point lonlat) { return _EST97.GpsToLocal(lonlat); }

        public System.Windows.Point LocalToGps(System.Windows.Point xy) { return _EST97.LocalToGps(xy); }

        #endregion

        // static intercace

        static private readonly EST97 _Instance = new EST97();

        static public EST97 Create(string coordinateSystem)
        {
            // Trimming and upper-casing make " est97 " match. A null argument throws rather than
            // returning null.
            if (coordinateSystem.Trim().ToUpperInvariant() == MapServerName)
            {
                return _Instance;
            }
            else
            {
                return null;
            }
        }

        static public EST97 Create()
        {
            return _Instance;
        }
    }
}
