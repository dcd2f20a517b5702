namespace FenneMex.DtmEx
{
    /// <summary>
    /// How the payload of a section is laid out; <see cref="Section.Types"/> gives it for each name.
    /// </summary>
    public enum SectionType
    {
        CONTAINER,
        INT32,
        FLOAT32,
        FLOAT64,
        BYTE,
        SECTION_NAMES,
        SPECIALINFO
    }
}
