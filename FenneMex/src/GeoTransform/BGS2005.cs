/*
 * Adapts one shared Lambert conformal conic projection to the ITransform interface, converting
 * between longitude/latitude points and local plane coordinates. Extension methods convert
 * rectangles by converting only their two opposite corners.
 */
using System;
using System.Windows;

namespace FenneMex.GeoTransform
{
    public class BGS2005 : ITransform
    {
        /// <summary>
        /// One projection object is built once and serves every conversion of the single instance.
        /// </summary>
        private static readonly LambertConformalConic _BGS2005 = LambertConformalConic.CreateBGS2005();

        public string Name => @"BGS2005";
        public Ellipsoid Ellipsoid => Ellipsoid.Wgs84;
        public int ZoneNumber { get; private set; }
        public char ZoneLetter { get; private set; }


        public Point GpsToLocal(Point lonlat)
        {
            return _BGS2005.GpsToLocal(lonlat);
        }

        public Point LocalToGps(Point xy)
        {
            return _BGS2005.LocalToGps(xy);
        }

        // This is a singleton class
        public static BGS2005 Create(string coordinateSystem)
        {
            // The name is trimmed and upper-cased, so " bgs2005 " matches; any other name returns
            // null, and a null name throws on Trim.
            return coordinateSystem.Trim().ToUpperInvariant() == @"BGS2005" ? _Instance : null;
        }

        public static BGS2005 Create()
        {
            return _Instance;
        }

        private static readonly BGS2005 _Instance = new BGS2005();
    }

    public static class ITransformExtensions
    {
        public static Rect GpsToLocal(this ITransform self, Rect lonlat)
        {
            var local = self.GpsToLocal(lonlat.TopLeft);
            var other = self.GpsToLocal(lonlat.BottomRight);
            // Rect(Point, Point) takes the min and max on each axis, so if the transform flips an
            // axis the result still has non-negative size; edges between the corners are not
            // followed.
            return new Rect(local, other);
        }

        public static Rect LocalToGps(this ITransform self, Rect xy)
        {
            var local = self.LocalToGps(xy.TopLeft);
            var other = self.LocalToGps(xy.BottomRight);
            return new Rect(local, other);
        }
    }
}
