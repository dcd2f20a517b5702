using FenneMex.NMEA;
using Xunit;

namespace Tests
{
    public class NmeaTests
    {
        [Fact]
        public void Placeholder() { Assert.True(true); }
    }
}
