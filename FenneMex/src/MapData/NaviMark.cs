/*
 * Reads navigation marks from an XML file into a list of NaviMark objects, one for each element
 * named Navimark anywhere in the document. Each mark's child elements are matched by name onto its
 * text properties. Longitude and latitude are parsed with invariant culture, scaled, and stored as
 * the X and Y of Position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace FenneMex.MapData
{
    [DebuggerDisplay("{EstNo} {Name}")]
    public class NaviMark
    {
        public string Name { get; set; }
        public string EstNo { get; set; }
        public Point Position { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string TypeName { get; set; }
        public string Color { get; set; }
        public string Colors { get; set; }

        private static double CoordinateOfXmlText(string text)
        {
            // The parsed number is multiplied by a fixed factor. Text that is not a number in
            // invariant format makes double.Parse throw, which aborts Load for the whole file.
            return double.Parse(text, CultureInfo.InvariantCulture) * 1.6666666666666667e-8;
        }

        public static List<NaviMark> Load(string filepath)
        {
            var xmlDocument = new XmlDocument();
            // With the resolver set to null, loading does not fetch external resources the
            // document refers to, such as a DTD.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filepath);
            var marks = xmlDocument.GetElementsByTagName("Navimark");
            var navimarks = new List<NaviMark>();
            foreach (XmlElement elem in marks)
            {
                var mark = new NaviMark();
                // Both coordinates start as NaN, so a mark without a Longitude or Latitude child
                // gets NaN in that coordinate rather than 0.
                double x = double.NaN;
                double y = double.NaN;
                foreach (XmlElement child in elem.ChildNodes)
                {
                    var childText = child.InnerText.Trim();
                    // Child names not listed here are ignored. If a name repeats, the last
                    // occurrence wins.
                    switch (child.Name)
                    {
                        case "Name": mark.Name = childText; break;
                        case "EstNo": mark.EstNo = childText; break;
                        case "Longitude": x = CoordinateOfXmlText(childText); break;
                        case "Latitude": y = CoordinateOfXmlText(childText); break;
                        case "Status": mark.Status = childText; break;
                        case "Type": mark.Type = childText; break;
                        case "TypeName": mark.TypeName = childText; break;
                        // The tags use the spelling "Colour"/"Colours" while the properties are
                        // Color/Colors.
                        case "Colour": mark.Color = childText; break;
                        case "Colours": mark.Colors = childText; break;
                    }
                }
                mark.Position = new Point(x, y);
                navimarks.Add(mark);
            }
            return navimarks;
        }
    }
}
