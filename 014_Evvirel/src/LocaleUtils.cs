/*
 * Loads localized resource assemblies that are embedded in the executing assembly, and maps
 * numeric locale codes to culture names. The resolve handler only answers requests for assemblies
 * whose name starts with Loc5Resources. It looks for a matching manifest resource under the given
 * namespace, trying looser culture names in turn. A match is loaded from its bytes.
 */
using System;
using System.Linq;
using System.Reflection;
using amazon.lib;
using System.Globalization;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;
using DorviLin;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// The handler has the AssemblyResolve signature; namespaceName is the prefix of the
        /// manifest resource names it looks for. Returning null leaves the request unresolved.
        /// </summary>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (sender, args) =>
            {
                var aName = new AssemblyName(args.Name);
                var name = aName.Name;
                var neededDllName = "Loc5Resources";
                if (!name.StartsWith(neededDllName))
                    return null;

                var asm = Assembly.GetExecutingAssembly();

                var language = aName.CultureInfo;
                var manRes = asm.GetManifestResourceNames();
                var cultureName = language.Name;
                string resName;
                if (string.IsNullOrEmpty(cultureName))
                {
                    resName = namespaceName + ".Resources." + name + ".dll";
                }
                else
                {
                    // Fallback order for culture pt-PT: "pt-PT", then "pt_PT", then "pt". If none
                    // of these is embedded, the handler gives up.
                    resName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";
                    if (!manRes.Contains(resName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";
                        if (!manRes.Contains(resName))
                        {
                            cultureName = language.TwoLetterISOLanguageName;
                            resName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";
                            if (!manRes.Contains(resName))
                                return null;
                        }
                    }
                }
                // The stream is null only when the neutral-culture resource is not embedded, and
                // the handler then returns null.
                using (var stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream == null)
                        return null;
                    var buff = new byte[stream.Length];
                    stream.Read(buff, 0, buff.Length);
                    // The assembly is loaded from the bytes read out of the resource stream, so no
                    // file on disk is involved.
                    var resAsm = Assembly.Load(buff);
                    return resAsm;
                }
            };
        }
    }

    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel";

        /// <summary>
        /// Maps a numeric locale code to a culture name. Any code not in the switch, including zero
        /// and negative numbers, gives "en".
        /// </summary>
        static string GetLanguageNameByLocale(int locale)
        {
            var culture = "en";
            switch (locale)
            {
                case 6:
                    culture = "zh-CN";
                    break;
                case 14:
                    culture = "fr-FR";
                    break;
                case 15:
                    culture = "de-DE";
                    break;
                case 22:
                    culture = "ja-JP";
                    break;
                case 28:
                    culture = "pt-PT";
                    break;
                case 30:
                    culture = "ru-RU";
                    break;
                case 34:
                    culture = "es-ES";
                    break;
                default:
                    culture = "en";
                    break;
            }

            return culture;
        }

        public static void InitLocale()
        {
        }
    }
}
