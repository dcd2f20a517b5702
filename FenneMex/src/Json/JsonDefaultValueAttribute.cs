using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace FenneMex.Json
{
    /// <summary>
    /// A default value given as JSON, for members whose default is not a constant (arrays, collections,
    /// objects). Json.NET reads it as a DefaultValueAttribute; FenneMex.Json.U gives every object its own copy.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonDefaultValueAttribute : DefaultValueAttribute
    {
        public string Json { get; }
        public Type Type { get; }

        public JsonDefaultValueAttribute(string json, Type type, object value = null)
            : base(value)
        {
            Json = json;
            Type = type;
            SetValue(CreateValue());
        }

        /// <summary>
        /// A new object made from the JSON, with the defaults of its own members.
        /// </summary>
        public object CreateValue() => U.Deserialize(Json, Type);
    }
}
