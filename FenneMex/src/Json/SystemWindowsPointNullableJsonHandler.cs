/*
 * Converts a System.Windows.Point or Point? to and from a JSON array of two numbers, X first and
 * then Y, with JSON null standing for a null value.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenneMex.Json
{
    /// <summary>
    /// A System.Windows.Point? as the JSON array [X, Y] (longitude, latitude for positions), or null.
    /// </summary>
    public class SystemWindowsPointNullableJsonHandler : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Point?) || objectType == typeof(Point);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var point = (Point)value;
            writer.WriteStartArray();
            writer.WriteValue(point.X);
            writer.WriteValue(point.Y);
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A null token reads back as null, whatever the requested type.
            if (reader.TokenType == JsonToken.Null) return null;
            var array = JArray.Load(reader);
            // Only the first two elements are read, so [3.5, 7, 9] gives Point(3.5, 7).
            return new Point(array[0].Value<double>(), array[1].Value<double>());
        }
    }
}
