// Stand-in for the GeoJSON.Net library (not served by any registry here): the features and feature
// collections that FenneMex writes, serialised by Newtonsoft.Json to standard GeoJSON (RFC 7946).
// Written from its callers; only the members they use.
using System.Collections.Generic;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    public class Feature
    {
        [JsonProperty("type", Order = 0)]
        public string Type => "Feature";

        [JsonProperty("id", Order = 1, NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; }

        [JsonProperty("geometry", Order = 2)]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties", Order = 3)]
        public IDictionary<string, object> Properties { get; }

        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null, string id = null)
        {
            Geometry = geometry;
            Properties = properties;
            Id = id;
        }
    }

    public class FeatureCollection
    {
        [JsonProperty("type", Order = 0)]
        public string Type => "FeatureCollection";

        [JsonProperty("features", Order = 1)]
        public List<Feature> Features { get; }

        public FeatureCollection(List<Feature> features)
        {
            Features = features;
        }
    }
}
