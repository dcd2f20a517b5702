/*
 * Draws a path and a text through the SVG Writer, then parses the output to check the view box,
 * coordinates and omitted attributes, and that an empty drawing gets no view box.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using FenneMex.SvgWriter;
using Xunit;

namespace Tests
{
    public class SvgWriterTests
    {
        [Fact]
        public void WriterFramesTheDrawnPointsAndWritesOnDispose()
        {
            var stream = new MemoryStream();
            using (var writer = new Writer(stream, Writer.Options.NONE))
            {
                var path = writer.CreateGroup().CreatePath();
                path.SetStrokeWidth(0);
                path.AddLinePoint(new Point(-1, 2));
                path.AddLinePoint(new Point(3.5, -4));
                writer.CreateText(new Point(1, 10), "A & <B>").SetFontSize(2);
                Assert.Equal(0, stream.Length);
            }
            // DtdProcessing.Ignore lets the parse succeed even if the output carries a DOCTYPE,
            // which default reader settings refuse.
            var svg = XDocument.Load(XmlReader.Create(new MemoryStream(stream.ToArray()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
            XNamespace ns = "http://www.w3.org/2000/svg";
            // The box spans every drawn point, the text anchor included: x runs from -1 to 3.5,
            // giving width 4.50, and y from -4 to the text's 10, giving height 14.00.
            Assert.Equal("-1.00 -4.00 4.50 14.00", svg.Root.Attribute("viewBox").Value);
            var g = svg.Root.Element(ns + "g");
            Assert.Null(g.Attribute("transform"));
            var p = g.Element(ns + "path");
            Assert.Equal("M-1.00 2.00 L3.50 -4.00", p.Attribute("d").Value);
            // A stroke width of 0 leaves the attribute out rather than writing zero.
            Assert.Null(p.Attribute("stroke-width"));
            var text = svg.Root.Element(ns + "text");
            Assert.Equal("A & <B>", text.Value);
            Assert.Equal("10.00", text.Attribute("y").Value);
            Assert.Null(text.Attribute("transform"));

            // With nothing drawn the root has no view box.
            stream = new MemoryStream();
            using (var writer = new Writer(stream, Writer.Options.NONE) { FlipY = true })
                writer.CreateGroup().SetClass("empty");
            Assert.DoesNotContain("viewBox", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        }
    }
}
