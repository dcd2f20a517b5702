/*
 * Names which of two references, True or Magnetic, a heading uses.
 */
namespace FenneMex.NMEA
{
    public enum HeadingType { True, Magnetic }
}
