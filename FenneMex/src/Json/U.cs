using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FenneMex.Json
{
    /// <summary>
    /// JSON settings files: members missing from a file get their [DefaultValue]/[JsonDefaultValue].
    /// </summary>
    public static class U
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Populate,
            Formatting = Formatting.Indented,
        };

        internal static object Deserialize(string json, Type type)
        {
            var result = JsonConvert.DeserializeObject(json, type, Settings);
            // Json.NET hands every object the same default instance: each gets a copy of its own.
            if (result != null
                && JsonSerializer.CreateDefault(Settings).ContractResolver.ResolveContract(type) is JsonObjectContract contract)
            {
                foreach (var property in contract.Properties)
                {
                    if (property.DefaultValue != null && property.AttributeProvider.GetAttributes(typeof(JsonDefaultValueAttribute), true).Count > 0
                        && ReferenceEquals(property.ValueProvider.GetValue(result), property.DefaultValue))
                    {
                        var attribute = (JsonDefaultValueAttribute)property.AttributeProvider.GetAttributes(typeof(JsonDefaultValueAttribute), true)[0];
                        property.ValueProvider.SetValue(result, attribute.CreateValue());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// An object made by its constructor, every member at its default value.
        /// </summary>
        public static T CreateWithDefaults<T>() => (T)Deserialize("{}", typeof(T));

        /// <summary>
        /// The object stored in the file, or one with default values when there is no file.
        /// </summary>
        public static T LoadFileOrDefault<T>(string path)
            => File.Exists(path) ? (T)Deserialize(File.ReadAllText(path), typeof(T)) : CreateWithDefaults<T>();

        /// <summary>
        /// Writes the object's JSON unless the file already holds exactly that; returns the JSON.
        /// </summary>
        public static string StoreFileIfChanged(string path, object value)
        {
            var json = JsonConvert.SerializeObject(value, Settings);
            if (!File.Exists(path) || File.ReadAllText(path) != json) { File.WriteAllText(path, json); }
            return json;
        }
    }
}
