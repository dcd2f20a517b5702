using System;
using System.Collections.Generic;
using System.Drawing;

namespace FenneMex.U
{
    /// <summary>
    /// The grid cells on a ring around a centre: those whose distance from it rounds to the radius.
    /// The offsets of each radius are computed once and kept.
    /// </summary>
    public class CirclePointsGenerator
    {
        private readonly Dictionary<int, List<Size>> _Offsets = new Dictionary<int, List<Size>>();

        public IEnumerable<Point> CirclePoints(Point center, int radius)
        {
            if (!_Offsets.TryGetValue(radius, out var offsets))
            {
                offsets = new List<Size>();
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        if ((int)Math.Round(Math.Sqrt(dx * dx + dy * dy)) == radius) offsets.Add(new Size(dx, dy));
                    }
                }
                _Offsets.Add(radius, offsets);
            }
            foreach (var offset in offsets)
            {
                yield return center + offset;
            }
        }
    }
}
