using System;
using System.Windows;

namespace FenneMex.GeoTransform
{
    /// <summary>
    /// Web Mercator tiles of 256 pixels: pixel and tile coordinates count from the world's
    /// north-west corner, X to the east and Y to the south. GPS points are (longitude, latitude)
    /// in degrees, metres are Web Mercator (easting, northing).
    /// </summary>
    public static class TileSystem
    {
        const double EarthRadius = 6378137;
        const double MinLatitude = -85.05112878;
        const double MaxLatitude = 85.05112878;
        /// <summary>Half the equator on the sphere, the metre value of longitude 180.</summary>
        const double OriginShift = Math.PI * EarthRadius;

        static double MapSize(int levelOfDetail) => 256.0 * (1L << levelOfDetail);

        static double Clip(double n, double minValue, double maxValue) => Math.Min(Math.Max(n, minValue), maxValue);

        /// <summary>Metres per pixel at the given latitude in degrees.</summary>
        public static double GroundResolution(double latitude, int levelOfDetail)
        {
            latitude = Clip(latitude, MinLatitude, MaxLatitude);
            return Math.Cos(latitude * Math.PI / 180) * 2 * OriginShift / MapSize(levelOfDetail);
        }

        public static Point LatLongToPixelXY(Point lonlat, int levelOfDetail)
        {
            var sinLatitude = Math.Sin(Clip(lonlat.Y, MinLatitude, MaxLatitude) * Math.PI / 180);
            var x = (lonlat.X + 180) / 360;
            var y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI);
            var mapSize = MapSize(levelOfDetail);
            return new Point(x * mapSize, y * mapSize);
        }

        public static Point PixelXYToLatLong(System.Drawing.Point pixel, int levelOfDetail)
        {
            var mapSize = MapSize(levelOfDetail);
            var x = pixel.X / mapSize - 0.5;
            var y = 0.5 - pixel.Y / mapSize;
            return new Point(360 * x, 90 - 360 * Math.Atan(Math.Exp(-y * 2 * Math.PI)) / Math.PI);
        }

        public static Point MetersToPixel(Point meters, int levelOfDetail)
        {
            var resolution = 2 * OriginShift / MapSize(levelOfDetail);
            return new Point((meters.X + OriginShift) / resolution, (OriginShift - meters.Y) / resolution);
        }

        public static Point PixelToMeters(Point pixel, int levelOfDetail)
        {
            var resolution = 2 * OriginShift / MapSize(levelOfDetail);
            return new Point(pixel.X * resolution - OriginShift, OriginShift - pixel.Y * resolution);
        }

        public static System.Drawing.Point PixelToTile(Point pixel)
        {
            return new System.Drawing.Point((int)Math.Floor(pixel.X / 256), (int)Math.Floor(pixel.Y / 256));
        }

        /// <summary>The pixel of the tile's north-west corner.</summary>
        public static System.Drawing.Point TileXYToPixelXY(System.Drawing.Point tileXY)
        {
            return new System.Drawing.Point(tileXY.X * 256, tileXY.Y * 256);
        }
    }
}
