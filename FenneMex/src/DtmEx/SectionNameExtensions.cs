/*
 * Gives the byte size of one element of a section, looked up by name in Section.Types: 4 for INT32
 * or FLOAT32, 8 for FLOAT64; other types throw.
 */
using System;

namespace FenneMex.DtmEx
{
    public static class SectionNameExtensions
    {
        public static int GetElementSize(this SectionName self)
        {
            SectionType type = Section.Types[self];
            if (type == SectionType.INT32 || type == SectionType.FLOAT32) return 4; // sizeof(int)
            if (type == SectionType.FLOAT64) return 8; // sizeof(double)
            throw new ApplicationException($"GetElementSize not supported for {type}.");
        }
    }
}
