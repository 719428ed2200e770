using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;

namespace PriteDor.Extension.Mef
{
    /// <summary>
    /// One MEF container over this assembly's parts, created on first use.
    /// </summary>
    public static class MefBootstrapper
    {
        private static readonly object s_lock = new object();
        private static CompositionContainer s_container;

        public static void Initialize()
        {
            GetContainer();
        }

        public static CompositionContainer GetContainer()
        {
            lock (s_lock)
            {
                if (s_container == null)
                {
                    var catalog = new AssemblyCatalog(typeof(MefBootstrapper).Assembly);
                    s_container = new CompositionContainer(catalog, CompositionOptions.IsThreadSafe);
                }
                return s_container;
            }
        }

        /// <summary>
        /// The first export of T, or null when nothing exports it.
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            return GetContainer().GetExports<T>().FirstOrDefault()?.Value;
        }

        public static IEnumerable<T> ResolveMany<T>()
        {
            return GetContainer().GetExportedValues<T>();
        }
    }
}
