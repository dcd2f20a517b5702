namespace FenneMex.DtmEx
{
    /// <summary>
    /// The name of a section in a DTM file: its four ASCII characters read as a little-endian
    /// uint, so the first character is the lowest byte.
    /// </summary>
    public enum SectionName : uint
    {
        rtta = 0x61747472,
        zisc = 0x6373697A,
        zisa = 0x6173697A,
        sdib = 0x62696473,
        aera = 0x61726561,
        wrlb = 0x626C7277,
        lclb = 0x626C636C,
        MUNi = 0x694E554D,
        LAVd = 0x6456414C,
        VDSd = 0x64534456,
        NIMd = 0x644D494E,
        NMXf = 0x66584D4E,
        NMYf = 0x66594D4E,
        XAMd = 0x644D4158,
        XMXf = 0x66584D58,
        XMYf = 0x66594D58,
        d3ni = 0x696E3364,
    }
}
