using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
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
                    s_container = new CompositionContainer(new LoadablePartsCatalog(typeof(MefBootstrapper).Assembly), CompositionOptions.IsThreadSafe);
                }
                return s_container;
            }
        }

        /// <summary>
        /// The first export of T, or null when nothing exports T.
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            return GetContainer().GetExports<T>().FirstOrDefault()?.Value;
        }

        public static IEnumerable<T> ResolveMany<T>()
        {
            return GetContainer().GetExportedValues<T>();
        }

        /// <summary>
        /// The assembly's parts whose types load; where WPF is missing (Mono), the others are left out.
        /// </summary>
        private sealed class LoadablePartsCatalog : ComposablePartCatalog
        {
            private readonly List<ComposablePartDefinition> _parts = new List<ComposablePartDefinition>();

            public LoadablePartsCatalog(Assembly assembly)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types)
                {
                    try
                    {
                        foreach (var part in new TypeCatalog(type).Parts)
                        {
                            // Reading the exports and imports is what fails on a member whose type can't load.
                            if (part.ExportDefinitions.Any() && part.ImportDefinitions.Count() >= 0)
                            {
                                _parts.Add(part);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public override IQueryable<ComposablePartDefinition> Parts => _parts.AsQueryable();
        }
    }
}
