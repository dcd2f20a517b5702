namespace FenneMex.Dtm
{
    /// <summary>
    /// How the payload of a section is laid out; the reader takes it from the section name.
    /// </summary>
    public enum TypeSection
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
