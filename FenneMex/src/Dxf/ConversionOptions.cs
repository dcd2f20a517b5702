/*
 * Flags that adjust a conversion; NONE selects no option.
 */
using System;

namespace FenneMex.Dxf
{
    [Flags]
    public enum ConversionOptions
    {
        NONE = 0,
        BACKGROUND_BLACK = 1,
    }
}
