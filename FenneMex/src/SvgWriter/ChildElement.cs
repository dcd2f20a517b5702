using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows;

namespace FenneMex.SvgWriter
{
    /// <summary>
    /// An element of the SVG tree. Elements only collect their children and attributes; the root
    /// <see cref="Writer"/> serializes them, and the points they draw widen its Bounds.
    /// </summary>
    public class ChildElement
    {
        protected ChildElement(ChildElement parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public ChildElement Parent { get; }

        public string Name { get; }

        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Null until the first child is created.
        /// </summary>
        public List<ChildElement> Children { get; private set; }

        /// <summary>
        /// Written as given between the tags, so it must already be escaped.
        /// </summary>
        public string InnerText { get; protected set; }

        /// <summary>
        /// Called by the Writer just before the element is serialized.
        /// </summary>
        internal virtual void OnWrite()
        {
        }

        /// <summary>
        /// An attribute set twice keeps the last value.
        /// </summary>
        public void AddAttribute(string name, string value)
        {
            Attributes[name] = value;
        }

        public void SetClass(string name)
        {
            AddAttribute("class", name);
        }

        public Group CreateGroup() => Add(new Group(this));

        public Path CreatePath() => Add(new Path(this));

        public Style CreateStyle() => Add(new Style(this));

        public Text CreateText(Point position, string text) => Add(new Text(this, position, text));

        public Image CreateImage(Rect rect, System.Drawing.Bitmap bitmap, ImageFormat format) => Add(new Image(this, rect, bitmap, format));

        private T Add<T>(T child) where T : ChildElement
        {
            if (Children == null)
                Children = new List<ChildElement>();
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// Widens the root Writer's Bounds; an element outside a Writer records nothing.
        /// </summary>
        protected void AddToBounds(Point pt)
        {
            var e = this;
            while (e.Parent != null)
                e = e.Parent;
            (e as Writer)?.BoundsUnionWithPoint(pt);
        }

        /// <summary>
        /// True when the element lies inside a group directly under a Writer with FlipY, the
        /// groups that the Writer mirrors.
        /// </summary>
        protected bool IsFlipped
        {
            get
            {
                for (var e = this; e.Parent != null; e = e.Parent)
                {
                    if (e.Parent is Writer w)
                        return w.FlipY && e.Name == "g";
                }
                return false;
            }
        }
    }
}
