using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;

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
                    s_container = new CompositionContainer(new TypeCatalog(LoadableTypes()), CompositionOptions.IsThreadSafe);
                }
                return s_container;
            }
        }

        /// <summary>
        /// This assembly's parts; where some can't load (no WPF under Mono), the ones that can.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            Type[] types;
            try
            {
                types = typeof(MefBootstrapper).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(IsLoadablePart).ToList();
        }

        private static bool IsLoadablePart(Type type)
        {
            try
            {
                // Reading the members is what fails where a member's type can't load.
                type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                return new TypeCatalog(type).Parts.Any(part => part.ExportDefinitions.Any());
            }
            catch (Exception)
            {
                return false;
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
