using System.Globalization;
using System.Text;
using System.Windows;
using static System.FormattableString;

namespace FenneMex.SvgWriter
{
    /// <summary>
    /// A polyline: the first point moves to, each further point draws a line to.
    /// </summary>
    public class Path : ChildElement
    {
        private readonly StringBuilder _Data = new StringBuilder();

        internal Path(ChildElement parent) : base(parent, "path")
        {
        }

        public void AddLinePoint(Point pt)
        {
            _Data.Append(_Data.Length == 0 ? "M" : " L");
            _Data.Append(Invariant($"{pt.X:F2} {pt.Y:F2}"));
            AddToBounds(pt);
        }

        /// <summary>
        /// A width of zero or less adds no attribute, so the enclosing group's width applies.
        /// </summary>
        public void SetStrokeWidth(double width)
        {
            if (width > 0)
                AddAttribute("stroke-width", width.ToString(CultureInfo.InvariantCulture));
        }

        internal override void OnWrite()
        {
            Attributes["d"] = _Data.ToString();
        }
    }
}
