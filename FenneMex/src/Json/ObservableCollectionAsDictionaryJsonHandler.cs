/*
 * Reflection links the two directions: the key property is looked up once and then read by
 * WriteJson and set by ReadJson. On write, each item's key value becomes a property name and the
 * item is serialized under it. On read, the whole object is loaded into a JObject, and each value
 * is deserialized with the same serializer and then given its key back.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenneMex.Json
{
    /// <summary>
    /// An ObservableCollection stored as a JSON object keyed by one property of its items, e.g.
    /// {"a": {...}, "b": {...}} for items whose Name is "a" and "b". Reading sets that property of
    /// each item from its key.
    /// </summary>
    public class ObservableCollectionAsDictionaryJsonHandler<TKey, TValue> : JsonConverter
    {
        private readonly PropertyInfo _KeyProperty;

        public ObservableCollectionAsDictionaryJsonHandler(string keyPropertyName)
        {
            // keyPropertyName must name a public property of TValue; otherwise _KeyProperty is
            // null and both directions fail.
            _KeyProperty = typeof(TValue).GetProperty(keyPropertyName);
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(ObservableCollection<TValue>);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartObject();
            foreach (var item in (ObservableCollection<TValue>)value)
            {
                // Invariant culture writes a key of 1.5 as "1.5" in any locale, matching the parse
                // in ReadJson.
                writer.WritePropertyName(Convert.ToString(_KeyProperty.GetValue(item), CultureInfo.InvariantCulture));
                serializer.Serialize(writer, item);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null, not an empty collection.
            if (reader.TokenType == JsonToken.Null) return null;
            var result = new ObservableCollection<TValue>();
            foreach (var property in JObject.Load(reader).Properties())
            {
                var item = property.Value.ToObject<TValue>(serializer);
                // The name overrides any key in the item's own JSON; with TKey int, "7" becomes 7.
                _KeyProperty.SetValue(item, Convert.ChangeType(property.Name, typeof(TKey), CultureInfo.InvariantCulture));
                result.Add(item);
            }
            return result;
        }
    }
}
