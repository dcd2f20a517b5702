/*
 * Writes an SVG document to a stream. The Writer is itself the root svg element, and the document
 * is written when Dispose runs: the XML declaration and doctype first, then viewBox set from the
 * accumulated Bounds, then a recursive walk of the element tree. Output goes through a shared
 * StringBuilder and a reusable byte buffer as UTF-8, indented four spaces per level, with CRLF
 * line ends. When FlipY is set, the viewBox and the first-level g elements are mirrored
 * vertically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace FenneMex.SvgWriter
{
    public sealed class Writer : ChildElement, IDisposable
    {
        /// <summary>
        /// TAKE_STREAM_OWNERSHIP makes Dispose also dispose the output stream.
        /// </summary>
        [Flags]
        public enum Options
        {
            NONE = 0,
            TAKE_STREAM_OWNERSHIP = 1
        }

        /// <summary>
        /// CLOSE_IMMEDIATELY writes a self-closing tag and no end tag. ON_ONE_LINE keeps the start
        /// tag, text and end tag on one line.
        /// </summary>
        internal enum TagOpt
        {
            NONE = 0,
            CLOSE_IMMEDIATELY = 1,
            ON_ONE_LINE = 2
        }

        private bool _IsDisposed;
        private Stream _OutputStream;
        private Options _Options;

        public Writer(Stream outputStream, Options options) : base(null, "svg")
        {
            _OutputStream = outputStream;
            _Options = options;
            Attributes.Add("xmlns", "http://www.w3.org/2000/svg");
            Attributes.Add("xmlns:xlink", "http://www.w3.org/1999/xlink");
            Attributes.Add("xmlns:xml", "http://www.w3.org/XML/1998/namespace");
            Attributes.Add("version", "1.1");
            // Truncating at construction discards any earlier content. The stream must therefore
            // support SetLength, or the constructor throws.
            _OutputStream.SetLength(0);
        }

        public bool FlipY { get; set; }

        /// <summary>
        /// Calculated bounds of all coordinates which were passed outside the document.
        /// </summary>
        public Rect Bounds { get; set; } = Rect.Empty;

        #region Dispose

        public void Dispose()
        {
            if (_IsDisposed) return;
            try
            {
                WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                WriteLine(@"<!DOCTYPE svg PUBLIC ""-//W3C//DTD SVG 1.1//EN"" ""http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd"">");
                // When no point was ever added, Bounds stays empty and no viewBox attribute is
                // written.
                if (Bounds != Rect.Empty)
                {
                    // Under scale(1, -1) the content occupies negated y values, so the box starts
                    // at the negated bottom edge. For example, Y=10 and Height=5 give a viewBox y
                    // of -15.
                    double y = FlipY ? -(Bounds.Y + Bounds.Height) : Bounds.Y;
                    Attributes["viewBox"] = FormattableString.Invariant($"{Bounds.X:F2} {y:F2} {Bounds.Width:F2} {Bounds.Height:F2}");
                }
                // The root is written at indent 0, so it is never self-closed even when it has no
                // children.
                Write(0, this);
                _OutputStream.Flush();
            }
            finally
            {
                // Set even if writing throws, so a second Dispose never writes a partial document
                // again; an owned stream is disposed either way.
                _IsDisposed = true;
                if ((_Options & Options.TAKE_STREAM_OWNERSHIP) != 0)
                    _OutputStream.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Recursively writes an element, its children (calling OnWrite on each just before writing
        /// it) and its text. The root itself gets no OnWrite call here.
        /// </summary>
        public void Write(int indent, ChildElement child)
        {
            int childCount = child.Children == null ? 0 : child.Children.Count;
            string innerText = child.InnerText;
            TagOpt opts = TagOpt.NONE;
            // Only an element below the root with no children and no text becomes self-closing.
            if (indent > 0 && childCount == 0 && innerText == null)
                opts |= TagOpt.CLOSE_IMMEDIATELY;
            // Text containing a line break is written straight after the start tag, without
            // indentation. The end tag then goes on its own indented line.
            if (innerText != null && !innerText.Contains('\r') && !innerText.Contains('\n'))
                opts |= TagOpt.ON_ONE_LINE;
            WriteStartTag(indent, child.Name, child.Attributes, opts);
            if (childCount > 0)
            {
                foreach (ChildElement c in child.Children)
                {
                    c.OnWrite();
                    Write(indent + 1, c);
                }
            }
            if (innerText != null)
                Write(innerText);
            if ((opts & TagOpt.CLOSE_IMMEDIATELY) == 0)
                WriteEndTag(indent, child.Name, opts);
        }

        internal void WriteStartTag(int indent, string name, Dictionary<string, string> attributes, TagOpt opts)
        {
            _StringBuilder.Clear();
            _StringBuilder.Append('<');
            _StringBuilder.Append(name);
            // The flip transform is added only to g elements directly under the root, ahead of
            // their own attributes.
            if (indent == 1 && name == "g" && FlipY)
                _StringBuilder.Append(" transform=\"scale(1, -1)\"");
            foreach (KeyValuePair<string, string> attr in attributes)
            {
                _StringBuilder.Append(' ');
                _StringBuilder.Append(attr.Key);
                _StringBuilder.Append("=\"");
                _StringBuilder.Append(attr.Value);
                _StringBuilder.Append('"');
            }
            _StringBuilder.Append((opts & TagOpt.CLOSE_IMMEDIATELY) != 0 ? "/>" : ">");
            if ((opts & TagOpt.ON_ONE_LINE) == 0)
                WriteLine(indent, _StringBuilder.ToString());
            else
                Write(indent, _StringBuilder.ToString());
        }

        internal void WriteEndTag(int indent, string name, TagOpt tagOpt)
        {
            _StringBuilder.Clear();
            _StringBuilder.Append("</");
            _StringBuilder.Append(name);
            _StringBuilder.Append(">");
            // On a one-line element the end tag follows the text directly, so no indent is written
            // before it.
            int idt = (tagOpt & TagOpt.ON_ONE_LINE) == 0 ? indent : 0;
            WriteLine(idt, _StringBuilder.ToString());
        }

        #region Byte Based Write Methods

        byte[] _ByteBuffer = new byte[64];
        readonly StringBuilder _StringBuilder = new StringBuilder();

        private void Write(string s)
        {
            // The first buffer size guess is 1.25 bytes per char. GetBytes throws
            // ArgumentException when the buffer is too small, and the loop then doubles the
            // buffer. For example, 100 'é' chars need 200 bytes: the buffer grows to 125, that
            // fails, and it doubles to 250.
            int n = s.Length + s.Length / 4;
            if (_ByteBuffer.Length < n)
                _ByteBuffer = new byte[n];
            int i;
            while (true)
            {
                try
                {
                    i = Encoding.UTF8.GetBytes(s, 0, s.Length, _ByteBuffer, 0);
                    break;
                }
                catch (ArgumentException)
                {
                    // The loop gives up and rethrows once the buffer is already more than ten
                    // times the string length.
                    if (_ByteBuffer.Length > 10 * s.Length) throw;
                    _ByteBuffer = new byte[_ByteBuffer.Length * 2];
                }
            }
            if (i > 0) _OutputStream.Write(_ByteBuffer, 0, i);
        }

        private void WriteIndent(int indent)
        {
            int n = indent * 4;
            if (_ByteBuffer.Length < n)
                _ByteBuffer = new byte[n];
            for (int i = 0; i < n; i++)
                _ByteBuffer[i] = (byte)' ';
            _OutputStream.Write(_ByteBuffer, 0, n);
        }

        private void WriteCrLf()
        {
            // The buffer starts at 64 bytes and only grows, so it always has room for these two
            // bytes.
            _ByteBuffer[0] = (byte)'\r';
            _ByteBuffer[1] = (byte)'\n';
            _OutputStream.Write(_ByteBuffer, 0, 2);
        }

        private void Write(int indent, string s)
        {
            WriteIndent(indent);
            Write(s);
        }

        private void WriteLine(string s)
        {
            Write(s);
            WriteCrLf();
        }

        private void WriteLine(int indent, string s)
        {
            WriteIndent(indent);
            Write(s);
            WriteCrLf();
        }

        #endregion

        #region bounds handling

        internal void BoundsUnionWithPoint(Point pt)
        {
            // Mono's Rect.Union with Rect.Empty gives NaN sizes, so the first point starts the bounds.
            this.Bounds = this.Bounds.IsEmpty ? new Rect(pt, pt) : Rect.Union(this.Bounds, pt);
        }

        #endregion
    }
}
