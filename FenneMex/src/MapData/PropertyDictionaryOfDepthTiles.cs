/*
 * Builds the shared key and value tables of a vector tile layer while tagging features with
 * properties. Each key name and each distinct value is appended to the layer once, and its index
 * is kept in a dictionary so later features reuse it. A feature's Tags receive a key index
 * followed by a value index. Strings and depths are tracked in separate dictionaries, so a string
 * value and a depth value never share an entry.
 */
using FenneMex.MapData.VectorTile;
using System;
using System.Collections.Generic;

namespace FenneMex.MapData
{
    /// <summary>
    /// Because this is a struct holding references, copies share the same dictionaries and layer. A
    /// default-constructed instance has null dictionaries.
    /// </summary>
    struct PropertyDictionaryOfDepthTiles
    {
        readonly Dictionary<string, int> _KeyIndices;
        readonly Dictionary<string, int> _StringIndices;
        readonly Dictionary<int, int> _DepthIndices;
        readonly Tile.Types.Layer _Layer;

        public PropertyDictionaryOfDepthTiles(Tile.Types.Layer layer)
        {
            _KeyIndices = new Dictionary<string, int>();
            _StringIndices = new Dictionary<string, int>();
            _DepthIndices = new Dictionary<int, int>();
            _Layer = layer;
        }

        private int GetIndexOfKey(string propertyName)
        {
            int key;
            if (!_KeyIndices.TryGetValue(propertyName, out key))
            {
                // The new index is the key count before appending. It matches the entry's position
                // only while keys are added to the layer through this instance.
                key = _Layer.Keys.Count;
                _Layer.Keys.Add(propertyName);
                _KeyIndices.Add(propertyName, key);
            }
            return key;
        }

        /// <summary>
        /// Assign a string property to this vector feature
        /// </summary>
        public void SetProperty(Tile.Types.Feature feature, string propertyName, string value)
        {
            var keyIndex = GetIndexOfKey(propertyName);
            var values = _Layer.Values;
            int valueIndex;
            if (!_StringIndices.TryGetValue(value, out valueIndex))
            {
                valueIndex = values.Count;
                values.Add(new Tile.Types.Value() { StringValue = value });
                _StringIndices.Add(value, valueIndex);
            }
            // Tags are appended in pairs, key index first and value index second.
            feature.Tags.Add((uint)keyIndex);
            feature.Tags.Add((uint)valueIndex);
        }

        public void SetDepthProperty(Tile.Types.Feature feature, string propertyName, float z)
        {
            var keyIndex = GetIndexOfKey(propertyName);
            // Depths are rounded up to hundredths and keyed by that integer. For example, 12.341
            // and 12.345 both give 1235 and share one value entry, stored as 12.35.
            int z100 = (int)Math.Ceiling(100f * z);
            var values = _Layer.Values;
            int valueIndex;
            if (!_DepthIndices.TryGetValue(z100, out valueIndex))
            {
                valueIndex = values.Count;
                values.Add(new Tile.Types.Value() { FloatValue = (float)(.01 * z100) });
                _DepthIndices.Add(z100, valueIndex);
            }
            feature.Tags.Add((uint)keyIndex);
            feature.Tags.Add((uint)valueIndex);
        }
    }
}
