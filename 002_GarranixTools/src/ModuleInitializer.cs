/*
 * Loads assemblies the runtime cannot find from resources embedded in this assembly. The module
 * initializer subscribes the resolver before other code in the module runs, and a missing resource
 * yields null so resolution fails as it normally would.
 */
using System;
using System.Reflection;

namespace Garranix.Tools
{
    class ModuleInitializer
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Run()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string prefix = typeof(ModuleInitializer).Namespace;
            string resourceName = (prefix + ".Resources." + new AssemblyName(args.Name).Name + ".dll");
            return LoadAssemblyFromResource(resourceName);
        }

        private static Assembly LoadAssemblyFromResource(string sResourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(sResourceName))
            {
                if (stream == null)
                    return null;

                byte[] assemblyData = new byte[stream.Length];
                // ReSharper disable once MustUseReturnValue
                stream.Read(assemblyData, 0, assemblyData.Length);

                return Assembly.Load(assemblyData);
            }
        }
    }
}
