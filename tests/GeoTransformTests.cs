/*
 * Checks the coordinate transforms created by name. Each named system must map a known longitude
 * and latitude to a known easting and northing and then invert back. Names must round-trip to
 * shared instances, and unknown names or unmapped EPSG requests must throw ApplicationException.
 * The plane geometry helpers must give the expected intersections and distances.
 */
using System;
using System.Windows;
using FenneMex.GeoTransform;
using FenneMex.Mathematics;
using Xunit;

namespace Tests
{
    public class GeoTransformTests
    {
        [Theory]
        [InlineData("UTM35N", 27.0, 0.0, 500000.0, 0.0)]
        [InlineData("EST97", 24.0, 57.51755393, 500000.0, 6375000.0)]
        [InlineData("BGS2005", 25.5, 42.6678756833, 500000.0, 4725824.3591)]
        [InlineData("LKS94", 24.0, 0.0, 500000.0, 0.0)]
        [InlineData("EPSG:3785", 180.0, 0.0, 20037508.342789244, 0.0)]
        public void EachSystemGivesAKnownValueAndRoundTrips(string name, double lon, double lat, double east, double north)
        {
            // Points go in as (longitude, latitude) and come out as (easting, northing). The known
            // values must match to three decimals, and the round trip uses a point 0.3 degrees
            // east and 0.2 degrees north of the known one.
            var transform = TransformFactory.Create(name);
            var local = transform.GpsToLocal(new Point(lon, lat));
            Assert.Equal(east, local.X, 3);
            Assert.Equal(north, local.Y, 3);

            var gps = new Point(lon + 0.3, lat + 0.2);
            var back = transform.LocalToGps(transform.GpsToLocal(gps));
            Assert.Equal(gps.X, back.X, 7);
            Assert.Equal(gps.Y, back.Y, 7);
        }

        [Fact]
        public void EachNameLeadsBackToItsTransformAndUtmToLatLonInverts()
        {
            foreach (var name in new[] { "EST97", "BGS2005", "LKS94", "EPSG:3785" })
                Assert.Same(TransformFactory.Create(name), TransformFactory.Create(TransformFactory.Create(name).Name));
            // The UTM35V local point is converted back with UTMToLatLon, with zone 35 passed
            // explicitly.
            var back = UTM.UTMToLatLon(TransformFactory.Create("UTM35V").GpsToLocal(new Point(24.75, 59.44)), 35);
            Assert.Equal(24.75, back.X, 3);
            Assert.Equal(59.44, back.Y, 3);
        }

        [Fact]
        public void UnknownSystemsAreRefused()
        {
            Assert.Throws<ApplicationException>(() => TransformFactory.Create("WGS72"));
            // A UTM name without its latitude letter is refused.
            Assert.Throws<ApplicationException>(() => TransformFactory.Create("UTM35"));
            // Band letter M lies south of the equator, so zone 35 maps to the southern code 32735.
            Assert.Equal("EPSG:32735", TransformFactory.ToEpsg("UTM35M"));
            Assert.Throws<ApplicationException>(() => TransformFactory.ToEpsg("LKS94"));
        }

        [Fact]
        public void GeometryIntersections()
        {
            Assert.Equal(new Point(1, 0), Geometry.PointLineIntersect(new Point(0, 0), new Point(2, 0), new Point(1, 5)));
            // The foot of the perpendicular from (3, 5) lands beyond the segment's end at x 2, so
            // no point is returned.
            Assert.Null(Geometry.PointLineIntersect(new Point(0, 0), new Point(2, 0), new Point(3, 5)));
            Assert.Equal(new Point(1, 1), Geometry.LineIntersect(new Point(0, 0), new Point(2, 2), new Point(0, 2), new Point(2, 0)));
            // Parallel segments give no intersection.
            Assert.Null(Geometry.LineIntersect(new Point(0, 0), new Point(2, 0), new Point(0, 1), new Point(2, 1)));
            Assert.Equal(5.0, Geometry.Distance(new Point(0, 0), new Point(3, 4)));
        }
    }
}
