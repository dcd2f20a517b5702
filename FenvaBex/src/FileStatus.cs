/*
 * Declares six file states, with underlying values from OK = 0 to IGNORED = 5.
 */
namespace FenvaBex
{
    public enum FileStatus
    {
        OK,
        CHECKING_TIME_SIZE,
        SKIPPED,
        DOWNLOADING,
        ERROR,
        IGNORED
    }
}
