// Stand-in for the GeoJSON.Net library (not served by any registry here): the geometries that
// FenneMex writes, serialised by Newtonsoft.Json to standard GeoJSON (RFC 7946). Written from its
// callers; only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
    }

    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
        double? Altitude { get; }
    }

    /// <summary>
    /// Written as [longitude, latitude] or [longitude, latitude, altitude].
    /// </summary>
    [JsonConverter(typeof(PositionConverter))]
    public class Position : IPosition
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }

        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }
    }

    class PositionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IPosition).IsAssignableFrom(objectType);
        /// <summary>
        /// This converter cannot read positions back from JSON, while GeoJSON.Net can deserialise
        /// them.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var p = (IPosition)value;
            writer.WriteStartArray();
            writer.WriteValue(p.Longitude);
            writer.WriteValue(p.Latitude);
            if (p.Altitude.HasValue)
                writer.WriteValue(p.Altitude.Value);
            writer.WriteEndArray();
        }
    }

    public class Point : IGeometryObject
    {
        [JsonProperty("type", Order = 0)]
        public string Type => "Point";

        [JsonProperty("coordinates", Order = 1)]
        public IPosition Coordinates { get; }

        public Point(IPosition coordinates)
        {
            Coordinates = coordinates;
        }
    }

    public class LineString : IGeometryObject
    {
        [JsonProperty("type", Order = 0)]
        public string Type => "LineString";

        [JsonProperty("coordinates", Order = 1)]
        public IReadOnlyList<IPosition> Coordinates { get; }

        public LineString(IEnumerable<IPosition> coordinates)
        {
            // This accepts any number of positions, while GeoJSON.Net's LineString throws
            // ArgumentOutOfRangeException when given fewer than two.
            Coordinates = coordinates.ToList();
        }
    }
}
