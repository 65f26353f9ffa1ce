/*
 * Gives the library one process-wide Random.Shared generator for all of its random draws.
 */
namespace BELDARIX.Generator.Library
{
    internal static class Singletons
    {
        static public Random Rand { get { return Random.Shared; } }
    }
}
