// Stand-in for the netDxf library (not served by any registry here): the drawing entities that
// FenneMex's DXF code reads and writes. Written from its callers; only the members they use.
using System.Collections.Generic;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer { get; set; } = new Layer("0");

        /// <summary>
        /// The entity's own colour; by layer unless the drawing gives one.
        /// </summary>
        public AciColor Color { get; internal set; } = new AciColor(256);
    }

    public class Line : EntityObject
    {
        public Vector3 StartPoint { get; internal set; }
        public Vector3 EndPoint { get; internal set; }
        public double Thickness { get; internal set; }
    }

    public class Arc : EntityObject
    {
        public Vector3 Center { get; internal set; }
        public double Radius { get; internal set; }
        /// <summary>Degrees, counter-clockwise from the X axis.</summary>
        public double StartAngle { get; internal set; }
        /// <summary>Degrees, counter-clockwise from the X axis.</summary>
        public double EndAngle { get; internal set; }
        public double Thickness { get; internal set; }
    }

    public class Circle : EntityObject
    {
        public Vector3 Center { get; internal set; }
        public double Radius { get; internal set; }
        public double Thickness { get; internal set; }
    }

    public class Text : EntityObject
    {
        public string Value { get; internal set; }
        public Vector3 Position { get; internal set; }
        public double Height { get; internal set; }
        /// <summary>Degrees.</summary>
        public double Rotation { get; internal set; }
    }

    public class Image : EntityObject
    {
        /// <summary>The lower left corner.</summary>
        public Vector3 Position { get; internal set; }
        /// <summary>Width in drawing units.</summary>
        public double Width { get; internal set; }
        /// <summary>Height in drawing units.</summary>
        public double Height { get; internal set; }
        public ImageDefinition Definition { get; internal set; }
    }

    public class LwPolylineVertex
    {
        public Vector2 Position { get; }

        public LwPolylineVertex(double x, double y)
        {
            Position = new Vector2(x, y);
        }

        public object Clone() => new LwPolylineVertex(Position.X, Position.Y);
    }

    public class LwPolyline : EntityObject
    {
        public IReadOnlyList<LwPolylineVertex> Vertexes { get; }
        public double Thickness { get; set; }
        internal bool IsClosed { get; }

        /// <summary>
        /// Copies the vertices, so the caller may go on with its list.
        /// </summary>
        public LwPolyline(IEnumerable<LwPolylineVertex> vertexes, bool isClosed)
        {
            Vertexes = new List<LwPolylineVertex>(vertexes);
            IsClosed = isClosed;
        }
    }

    public class AttributeDefinition
    {
        public string Tag { get; internal set; }
        public Vector3 Position { get; internal set; }
        public double Height { get; internal set; }
        /// <summary>Degrees.</summary>
        public double Rotation { get; internal set; }
    }
}
