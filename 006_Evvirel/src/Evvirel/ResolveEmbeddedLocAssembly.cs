/*
 * The handler maps a resolve request to an embedded resource name built from the registered
 * prefix, the requested culture and the assembly's simple name, then loads the assembly from the
 * resource bytes. Requests for any other assembly, and cultures with no matching resource, return
 * null so other handlers or the runtime's normal failure take over.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Resources;
using System.Linq;

namespace Evvirel
{
    /// <summary>
    /// Loads Loc5Resources satellite assemblies from resources embedded in the assembly that
    /// registers the handler, under the namespace prefix given at registration.
    /// </summary>
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// NoInlining keeps this method a real call frame, so GetCallingAssembly reports the
        /// plug-in that called it rather than that caller's caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            // The resources are embedded in the plug-in that registers the handler.
            Assembly executingAssembly = Assembly.GetCallingAssembly();
            ResolveEventHandler handler = (sender, args) =>
            {
                string locResourcesName = new AssemblyName(args.Name).Name;

                // Only names starting with Loc5Resources are handled here.
                if (!locResourcesName.StartsWith("Loc5Resources"))
                    return null;

                CultureInfo culture = new AssemblyName(args.Name).CultureInfo;
                string[] manifestResourceNames = executingAssembly.GetManifestResourceNames();
                string cultureName = culture.Name;
                string resourceName;
                // A culture-neutral request looks for "{prefix}.Resources.{name}.dll" directly,
                // without checking the manifest first.
                if (string.IsNullOrEmpty(cultureName))
                {
                    const string format = "{0}.Resources.{1}.dll";
                    resourceName = string.Format(format, namespaceName, locResourcesName);
                }
                else
                {
                    // For a culture such as de-DE the names tried are
                    // "{prefix}.Resources.de-DE.{name}.dll", then the same with de_DE, then with
                    // just de; the first one present in the manifest is loaded.
                    const string format = "{0}.Resources.{1}.{2}.dll";
                    resourceName = string.Format(format, namespaceName, cultureName, locResourcesName);
                    if (!manifestResourceNames.Contains(resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = string.Format(format, namespaceName, cultureName, locResourcesName);
                        if (!manifestResourceNames.Contains(resourceName))
                        {
                            cultureName = culture.TwoLetterISOLanguageName;
                            resourceName = string.Format(format, namespaceName, cultureName, locResourcesName);
                            if (!manifestResourceNames.Contains(resourceName))
                                return null;
                        }
                    }
                }
                using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // The whole resource is read into memory and loaded from bytes, so the
                        // loaded assembly has no file location.
                        var data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        return Assembly.Load(data);
                    }
                }
                return null;
            };
            return handler;
        }
    }
}
