/*
 * Writes a DXF colour as an SVG stroke attribute, hex-formatting RGB except for ACI colour 7,
 * which follows the background.
 */
using System;
using Svg = FenneMex.SvgWriter;
using netDxf;
using static System.FormattableString;

namespace FenneMex.Dxf
{
    internal static class SvgExtensionMethods
    {
        internal static void SetStrokeIfPossible(this Svg.ChildElement element, AciColor c, Boolean backgroundBlack)
        {
            // By-layer and by-block colours add no stroke, so the enclosing layer group's stroke
            // applies.
            if (c.IsByLayer || c.IsByBlock)
                return;
            // RGB bytes 255, 128, 0 give "#FF8000".
            if (c.UseTrueColor || c.Index != 7)
                element.AddAttribute("stroke", Invariant($"#{c.R:X2}{c.G:X2}{c.B:X2}"));
            else
            {
                // ACI 7 is drawn in the colour opposite the background.
                element.AddAttribute("stroke", backgroundBlack ? "white" : "black");
            }
        }
    }
}
