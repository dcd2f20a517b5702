using System.Text;
using static System.FormattableString;

namespace FenneMex.SvgWriter
{
    /// <summary>
    /// A CSS style sheet; elements take its classes by <see cref="ChildElement.SetClass"/>.
    /// </summary>
    public class Style : ChildElement
    {
        private readonly StringBuilder _Css = new StringBuilder();

        internal Style(ChildElement parent) : base(parent, "style")
        {
            AddAttribute("type", "text/css");
        }

        /// <summary>
        /// A text class with the font size in user units.
        /// </summary>
        public void AddTextClass(string name, double size)
        {
            if (_Css.Length > 0)
                _Css.Append(' ');
            _Css.Append(Invariant($".{name} {{ font-size: {size}px; }}"));
            InnerText = _Css.ToString();
        }
    }
}
