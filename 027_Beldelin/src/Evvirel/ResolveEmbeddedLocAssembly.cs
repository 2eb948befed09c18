/*
 * Builds an AssemblyResolve handler that serves Loc5Resources assemblies from the executing
 * assembly's embedded resources. Any other name, or a culture with no matching resource, returns
 * null so the runtime keeps looking elsewhere.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// Load Loc5Resources dlls from embedded resources.
        /// namespaceName - is the default namespace of the assembly from which the embedded resources are loaded
        /// </summary>
        /// <param name="namespaceName"></param>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return new ResolveEventHandler((sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);
                if (!assemblyName.Name.StartsWith("Loc5Resources"))
                    return null;

                var thisAssembly = Assembly.GetExecutingAssembly();
                var cultureInfo = new AssemblyName(args.Name).CultureInfo;
                var resourceNames = thisAssembly.GetManifestResourceNames();
                var cultureName = cultureInfo.Name;
                string resourceName;
                // A neutral culture uses the resource name without a culture segment.
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = namespaceName + ".Resources." + assemblyName.Name + ".dll";
                }
                else
                {
                    // Tries the culture name as it is, then with '-' replaced by '_', then the
                    // two-letter language; for namespace Ns, name N and culture fr-CA that is
                    // Ns.Resources.fr-CA.N.dll, then Ns.Resources.fr_CA.N.dll, then
                    // Ns.Resources.fr.N.dll.
                    resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName.Name + ".dll";
                    if (!resourceNames.Contains(resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName.Name + ".dll";
                        if (!resourceNames.Contains(resourceName))
                        {
                            cultureName = cultureInfo.TwoLetterISOLanguageName;
                            resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName.Name + ".dll";
                            if (!resourceNames.Contains(resourceName))
                            {
                                return null;
                            }
                        }
                    }
                }

                using (var inputStream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (inputStream == null)
                        return null;
                    // The whole resource is read into a buffer and loaded from bytes.
                    var buf = new byte[inputStream.Length];
                    inputStream.Read(buf, 0, buf.Length);
                    var loadedAssembly = Assembly.Load(buf);
                    return loadedAssembly;
                }
            });
        }

    }
}
