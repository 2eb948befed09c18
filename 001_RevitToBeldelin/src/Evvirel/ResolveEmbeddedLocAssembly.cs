/*
 * Builds an assembly-resolve handler that serves assemblies whose names start with "Loc5Resources"
 * from manifest resources embedded in the executing assembly. Any other request returns null, so
 * other resolvers or the default probing can handle it. The resource name is built from
 * namespaceName, "Resources", an optional locale and the assembly name, with fallbacks for the
 * locale part.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// namespaceName must be the prefix under which the resources are embedded, because the
        /// lookup compares full manifest resource names exactly.
        /// </summary>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name).Name;
                if (!assemblyName.StartsWith("Loc5Resources"))
                {
                    return null;
                }

                var executingAssembly = Assembly.GetExecutingAssembly();
                var cultureInfo = new AssemblyName(args.Name).CultureInfo;

                var resourceNames = executingAssembly.GetManifestResourceNames();

                var locale = cultureInfo.Name;

                string assemblyResourceName;
                // A neutral culture looks for the resource without a locale segment and skips the
                // fallback chain.
                if (string.IsNullOrEmpty(locale))
                {
                    assemblyResourceName = namespaceName + ".Resources." + assemblyName + ".dll";
                }
                else
                {
                    // The locale segment is tried in three forms. Example: "pt-BR" tries "pt-BR",
                    // then "pt_BR", then "pt", and returns null if none of them exists.
                    assemblyResourceName = namespaceName + ".Resources." + locale + "." + assemblyName + ".dll";
                    if (!resourceNames.Contains(assemblyResourceName))
                    {
                        locale = locale.Replace('-', '_');
                        assemblyResourceName = namespaceName + ".Resources." + locale + "." + assemblyName + ".dll";
                        if (!resourceNames.Contains(assemblyResourceName))
                        {
                            locale = cultureInfo.TwoLetterISOLanguageName;
                            assemblyResourceName = namespaceName + ".Resources." + locale + "." + assemblyName + ".dll";
                            if (!resourceNames.Contains(assemblyResourceName))
                            {
                                return null;
                            }
                        }
                    }
                }

                using (var stream = executingAssembly.GetManifestResourceStream(assemblyResourceName))
                {
                    if (stream == null)
                        return null;
                    // The whole resource is read into a buffer sized by Stream.Length and loaded
                    // from memory, so the loaded assembly has no file path.
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }
    }
}
