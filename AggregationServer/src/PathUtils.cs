using System.Runtime.CompilerServices;

namespace AggregationServer
{
    internal static class PathUtils
    {
        /// <summary>
        /// Returns the path of the calling source file, as the compiler recorded it.
        /// </summary>
        public static string GetCurrentFilePath([CallerFilePath] string path = "")
        {
            return path;
        }
    }
}
