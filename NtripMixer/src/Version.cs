/*
 * Holds the fixed text that follows the main window's title.
 */
namespace NtripMixer
{
    public class Version
    {
        public const string STRING = "2019.09.05";
    }
}
