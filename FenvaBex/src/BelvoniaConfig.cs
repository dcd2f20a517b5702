/*
 * Declares an empty public class with no members.
 */
namespace FenvaBex
{
    public class BelvoniaConfig
    {
    }
}
