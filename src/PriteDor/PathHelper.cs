/*
 * Builds the Resources folder path beside the executing assembly once, when the type initializes.
 */
using System.IO;
using System.Reflection;

namespace PriteDor
{
    public static class PathHelper
    {
        public static string ResourcePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources");
    }
}
