// Stand-in for the netDxf library (not served by any registry here): the layouts, blocks and image
// definitions that FenneMex's DXF code walks. Written from its callers; only the members they use.
using System.Collections.Generic;
using netDxf.Entities;

namespace netDxf.Objects
{
    public class Layout
    {
        public string Name { get; }

        /// <summary>
        /// The block that holds the layout's entities (*Model_Space, *Paper_Space...), or null.
        /// </summary>
        public netDxf.Blocks.Block AssociatedBlock { get; internal set; }

        internal Layout(string name)
        {
            Name = name;
        }
    }

    public class ImageDefinition
    {
        /// <summary>
        /// The image file's path as stored in the drawing.
        /// </summary>
        public string File { get; }

        internal ImageDefinition(string file)
        {
            File = file;
        }
    }
}

namespace netDxf.Blocks
{
    public class Block
    {
        public string Name { get; }

        /// <summary>
        /// Attribute definitions by tag.
        /// </summary>
        public IReadOnlyDictionary<string, AttributeDefinition> AttributeDefinitions => _AttributeDefinitions;

        internal readonly Dictionary<string, AttributeDefinition> _AttributeDefinitions = new Dictionary<string, AttributeDefinition>();

        internal Block(string name)
        {
            Name = name;
        }
    }
}
