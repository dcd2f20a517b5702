// Stand-in for the Mapbox.Vector.Tile package, which no registry here serves: only the
// Tile.Layer, Tile.Feature and Tile.Value members that FenneMex.MapData.MVT.SetProperty calls.
using System.Collections.Generic;

namespace Mapbox.Vector.Tile
{
    public class Tile
    {
        public class Layer
        {
            public List<string> Keys { get; } = new List<string>();
            public List<Value> Values { get; } = new List<Value>();
        }

        public class Feature
        {
            /// <summary>Pairs of key index and value index into the parent layer.</summary>
            public List<uint> Tags { get; } = new List<uint>();
        }

        public class Value
        {
            public string StringValue { get; set; }
            public bool HasStringValue => StringValue != null;
        }
    }
}
