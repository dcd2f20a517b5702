namespace FenneMex.SvgWriter
{
    /// <summary>
    /// A "g" element; its attributes (stroke, class...) apply to everything inside it.
    /// </summary>
    public class Group : ChildElement
    {
        internal Group(ChildElement parent) : base(parent, "g")
        {
        }
    }
}
