using System.Globalization;
using System.Security;
using System.Windows;
using static System.FormattableString;

namespace FenneMex.SvgWriter
{
    /// <summary>
    /// A text whose baseline starts at the given position.
    /// </summary>
    public class Text : ChildElement
    {
        private readonly Point _Position;

        internal Text(ChildElement parent, Point position, string text) : base(parent, "text")
        {
            _Position = position;
            InnerText = SecurityElement.Escape(text);
            AddToBounds(position);
        }

        public void SetFontSize(double size)
        {
            AddAttribute("font-size", size.ToString(CultureInfo.InvariantCulture));
        }

        public void SetFill(string color)
        {
            AddAttribute("fill", color);
        }

        internal override void OnWrite()
        {
            // Inside a mirrored group the text mirrors itself back, at the negated y, so it stands
            // upright at the same place.
            bool flipped = IsFlipped;
            Attributes["x"] = Invariant($"{_Position.X:F2}");
            Attributes["y"] = Invariant($"{(flipped ? -_Position.Y : _Position.Y):F2}");
            if (flipped)
                Attributes["transform"] = "scale(1, -1)";
        }
    }
}
