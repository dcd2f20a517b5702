using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using static System.FormattableString;

namespace FenneMex.SvgWriter
{
    /// <summary>
    /// A raster image embedded as a data URI and stretched over a rectangle; its first row lies at
    /// the rectangle's Y.
    /// </summary>
    public class Image : ChildElement
    {
        /// <summary>
        /// The bitmap is encoded at once, so the caller may dispose it afterwards.
        /// </summary>
        internal Image(ChildElement parent, Rect rect, System.Drawing.Bitmap bitmap, ImageFormat format) : base(parent, "image")
        {
            string data;
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, format);
                data = Convert.ToBase64String(ms.ToArray());
            }
            AddAttribute("x", Invariant($"{rect.X:F2}"));
            AddAttribute("y", Invariant($"{rect.Y:F2}"));
            AddAttribute("width", Invariant($"{rect.Width:F2}"));
            AddAttribute("height", Invariant($"{rect.Height:F2}"));
            AddAttribute("preserveAspectRatio", "none");
            AddAttribute("xlink:href", "data:image/" + format.ToString().ToLowerInvariant() + ";base64," + data);
            AddToBounds(rect.TopLeft);
            AddToBounds(rect.BottomRight);
        }
    }
}
