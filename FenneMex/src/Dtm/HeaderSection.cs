/*
 * Holds a section header's stream offset, four-character name, declared content length and the
 * type resolved from that name.
 */
using System;


namespace FenneMex.Dtm
{
    public class HeaderSection
    {
        public long Position { get; internal set; }
        public TypeSection Type { get; internal set; }
        public string Name { get; internal set; }
        public int Length { get; internal set; }

        public const int SIZE = 8;

        public HeaderSection()
        {
        }
    }
}
