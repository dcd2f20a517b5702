/*
 * Supplies the protobuf file descriptor for the vector tile schema, so the generated Tile, Value,
 * Feature and Layer message classes can use Protobuf reflection. The descriptor is built once,
 * when the class is first used, from serialized descriptor bytes embedded as Base64 text.
 * Descriptor then returns that shared instance on every read.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace FenneMex.MapData.VectorTile {

  /// <summary>Holder for reflection information generated from vector_tile.proto</summary>
  public static partial class VectorTileReflection {
    #region Descriptor

    /// <summary>File descriptor for vector_tile.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Set once by the static constructor, which runs before Descriptor can be read.
    /// </summary>
    static pbr::FileDescriptor descriptor;

    static VectorTileReflection() {
      // The concatenated text is the serialized schema; it has to stay in step with the generated
      // message classes listed below it.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChF2ZWN0b3JfdGlsZS5wcm90bxILdmVjdG9yX3RpbGUiwAQKBFRpbGUSJwoG",
            "bGF5ZXJzGAMgAygLMhcudmVjdG9yX3RpbGUuVGlsZS5MYXllchqhAQoFVmFs",
            "dWUSFAoMc3RyaW5nX3ZhbHVlGAEgASgJEhMKC2Zsb2F0X3ZhbHVlGAIgASgC",
            "EhQKDGRvdWJsZV92YWx1ZRgDIAEoARIRCglpbnRfdmFsdWUYBCABKAMSEgoK",
            "dWludF92YWx1ZRgFIAEoBBISCgpzaW50X3ZhbHVlGAYgASgSEhIKCmJvb2xf",
            "dmFsdWUYByABKAgqCAgIEICAgIACGnMKB0ZlYXR1cmUSDQoCaWQYASABKAQ6",
            "ATASEAoEdGFncxgCIAMoDUICEAESMQoEdHlwZRgDIAEoDjIaLnZlY3Rvcl90",
            "aWxlLlRpbGUuR2VvbVR5cGU6B1VOS05PV04SFAoIZ2VvbWV0cnkYBCADKA1C",
            "AhABGq0BCgVMYXllchISCgd2ZXJzaW9uGA8gAigNOgExEgwKBG5hbWUYASAC",
            "KAkSKwoIZmVhdHVyZXMYAiADKAsyGS52ZWN0b3JfdGlsZS5UaWxlLkZlYXR1",
            "cmUSDAoEa2V5cxgDIAMoCRInCgZ2YWx1ZXMYBCADKAsyFy52ZWN0b3JfdGls",
            "ZS5UaWxlLlZhbHVlEhQKBmV4dGVudBgFIAEoDToENDA5NioICBAQgICAgAIi",
            "PwoIR2VvbVR5cGUSCwoHVU5LTk9XThAAEgkKBVBPSU5UEAESDgoKTElORVNU",
            "UklORxACEgsKB1BPTFlHT04QAyoFCBAQgEBCI0gDqgIeU3VwZXJUaGluZ3Mu",
            "TWFwRGF0YS5WZWN0b3JUaWxl"));
      // No dependency descriptors are passed. The type info gives the CLR type, parser and
      // property names for Tile with its GeomType enum, then for the nested Value, Feature and
      // Layer messages in that order; the names must match the generated properties.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::FenneMex.MapData.VectorTile.Tile), global::FenneMex.MapData.VectorTile.Tile.Parser, new[]{ "Layers" }, null, new[]{ typeof(global::FenneMex.MapData.VectorTile.Tile.Types.GeomType) }, null,
            new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::FenneMex.MapData.VectorTile.Tile.Types.Value), global::FenneMex.MapData.VectorTile.Tile.Types.Value.Parser, new[]{ "StringValue", "FloatValue", "DoubleValue", "IntValue", "UintValue", "SintValue", "BoolValue" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::FenneMex.MapData.VectorTile.Tile.Types.Feature), global::FenneMex.MapData.VectorTile.Tile.Types.Feature.Parser, new[]{ "Id", "Tags", "Type", "Geometry" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::FenneMex.MapData.VectorTile.Tile.Types.Layer), global::FenneMex.MapData.VectorTile.Tile.Types.Layer.Parser, new[]{ "Version", "Name", "Features", "Keys", "Values", "Extent" }, null, null, null, null)})
          }));
    }
    #endregion
  }
}
#endregion Designer generated code
