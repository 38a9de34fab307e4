using System;
using System.IO;
using System.Reflection;

namespace Garranix.InstallScript.Export
{
    // Resharper finds no references...
    // ReSharper disable UnusedMember.Global
    internal class ModuleInitializer
    {
        /// <summary>
        /// Used to initialize the Assembly resolver on module laod. 
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Run()
        {
            // Subscribing adds to the domain's resolver chain, so calling Run twice would register
            // the handler twice; the event fires only for assemblies normal probing could not
            // find.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
        }

        /// <summary>
        /// Attempts to resolve an assembly as an embedded reosource. 
        /// </summary>
        /// <remarks>
        /// <p>
        /// Embedded resources must exist in the "Resources" namespace below the namespace
        /// of this class, and use a file name (followed by the .dll extension) bassed on the
        /// name of the assembly they provide.
        /// </p>
        /// <p>
        /// This should be obvious from the source code below;
        /// but its weird enough to be worth mentioning. 
        /// </p>
        /// </remarks>
        private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string resourceNamespace = typeof(ModuleInitializer).Namespace;

            string resourceAssemblyName = resourceNamespace + ".Resources." + new AssemblyName(args.Name).Name + ".dll";

            return LoadAssemblyFromResource(resourceAssemblyName);
        }

        /// <summary>
        /// Loads an assembly from an embedded resource. 
        /// </summary>
        private static Assembly LoadAssemblyFromResource(string sResourceName)
        {
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(sResourceName))
            {
                // Returning null lets any other resolver try, and if none succeeds the original
                // load failure stands.
                if (resourceStream == null)
                {
                    return null;
                }

                byte[] buffer = new byte[resourceStream.Length];
                // A single Read call assumes the whole resource arrives at once; the buffer is
                // sized from Length, so the stream must be seekable.
                resourceStream.Read(buffer, 0, buffer.Length);
                // Loading from bytes gives the assembly no load location, and each resolve of the
                // same name loads a separate copy.
                return Assembly.Load(buffer);
            }
        }
    }

    // ReSharper restore UnusedMember.Global
}
