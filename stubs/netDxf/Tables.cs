// Stand-in for the netDxf library (not served by any registry here): the layer and linetype table
// entries that FenneMex's DXF code uses. Written from its callers; only the members they use.
namespace netDxf.Tables
{
    public class Layer
    {
        public string Name { get; }
        public AciColor Color { get; set; } = AciColor.Default;
        public Lineweight Lineweight { get; set; } = Lineweight.Default;
        public Linetype Linetype { get; set; } = Linetype.Continuous;

        public Layer(string name)
        {
            Name = name;
        }
    }

    public class Linetype
    {
        public static readonly Linetype Continuous = new Linetype("CONTINUOUS", "Solid line");

        public string Name { get; }
        internal string Description { get; }

        Linetype(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }
}
