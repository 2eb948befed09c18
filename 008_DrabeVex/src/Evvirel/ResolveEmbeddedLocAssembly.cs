/*
 * Builds an assembly-resolve callback that serves Loc5Resources satellite assemblies from
 * resources embedded in the executing assembly. The callback derives a resource name from the
 * requested culture, trying looser culture keys in turn. It then reads the whole stream into
 * memory and loads it. Any miss returns null, so resolution of that request fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Evvirel
{
	public static class ResolveEmbeddedLocAssembly
	{
		// Handler to be used by AppDomain.AssemblyResolve event
		public static ResolveEventHandler GetEventHandler(string namespaceName)
		{
			return (sender, args) =>
			{
				var assemblyName = new AssemblyName(args.Name).Name;
				if(!assemblyName.StartsWith("Loc5Resources"))
				{
					return null;
				}

				var assembly = Assembly.GetExecutingAssembly();
				var name = new AssemblyName(args.Name);
				var cultureInfo = name.CultureInfo;

				var resourceNames = assembly.GetManifestResourceNames();
				string key = cultureInfo.Name;
				string resourceName;

				// An empty culture name uses the default resource without checking the list, so a
				// missing one surfaces as a null stream below.
				if(String.IsNullOrEmpty(key))
				{
					// Default resource
					resourceName = namespaceName + ".Resources." + assemblyName + ".dll";
				}
				else
				{
					// Culture specific resource
					resourceName = namespaceName + ".Resources." + key + "." + assemblyName + ".dll";
					// For pt-BR this tries pt-BR, then pt_BR, then pt.
					if(!resourceNames.Contains(resourceName))
					{
						key = key.Replace('-', '_');
						resourceName = namespaceName + ".Resources." + key + "." + assemblyName + ".dll";
						if(!resourceNames.Contains(resourceName))
						{
							key = cultureInfo.TwoLetterISOLanguageName;
							resourceName = namespaceName + ".Resources." + key + "." + assemblyName + ".dll";
							if(!resourceNames.Contains(resourceName))
							{
								return null;
							}
						}
					}
				}

				using(Stream stream = assembly.GetManifestResourceStream(resourceName))
				{
					if(stream == null)
						return null;
					byte[] assemblyData = new byte[stream.Length];
					stream.Read(assemblyData, 0, assemblyData.Length);
					return Assembly.Load(assemblyData);
				}
			};
		}
	}
}
