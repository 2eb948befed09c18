using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using RhinoEvvirelExport5;
using vib.Utils;
using vim;
using vimexp;

namespace Evvirel
{
	/// <summary>
	/// Loads localisation assemblies embedded as resources. It tries the full culture name, then
	/// the name with underscores, then the two-letter language, in that order.
	/// </summary>
	public static class ResolveEmbeddedLocAssembly
	{
		public static ResolveEventHandler GetEventHandler(string namespaceName)
		{
			return new ResolveEventHandler((sender, args) =>
			{
				var assemblyName = new AssemblyName(args.Name).Name;
				// Returning null leaves other requests to the normal resolver.
				if (!assemblyName.StartsWith("Loc5Resources"))
				{
					return null;
				}
				var thisAssembly = Assembly.GetExecutingAssembly();
				var cultureInfo = new AssemblyName(args.Name).CultureInfo;
				var resNames = thisAssembly.GetManifestResourceNames();
				var cultureName = cultureInfo.Name;
				string resName;
				if (string.IsNullOrEmpty(cultureName))
				{
					resName = $"{namespaceName}.{"Resources"}.{assemblyName}.dll";
				}
				else
				{
					resName = $"{namespaceName}.{"Resources"}.{cultureName}.{assemblyName}.dll";
					if (!resNames.Contains(resName))
					{
						cultureName = cultureName.Replace('-', '_');
						resName = $"{namespaceName}.{"Resources"}.{cultureName}.{assemblyName}.dll";
						if (!resNames.Contains(resName))
						{
							cultureName = cultureInfo.TwoLetterISOLanguageName;
							resName = $"{namespaceName}.{"Resources"}.{cultureName}.{assemblyName}.dll";
							if (!resNames.Contains(resName))
							{
								return null;
							}
						}
					}
				}
				using (var stm = thisAssembly.GetManifestResourceStream(resName))
				{
					var bytes = new byte[stm.Length];
					// A single Read is assumed to fill the buffer with the whole resource.
					stm.Read(bytes, 0, bytes.Length);
					return Assembly.Load(bytes);
				}
			});
		}
	}

	public static class LocaleUtils
	{
		public const string keyLanguage = "CurrentLanguage_h413354046";
		public const string subKeyDefault = "Software\\Daltalia\\Evvirel";

		/// <summary>
		/// Any locale not listed, including 9, falls back to "en".
		/// </summary>
		private static string GetLanguageNameByLocale(int locale)
		{
			switch (locale)
			{
				case 6:
					return "zh-CN";
				case 14:
					return "fr-FR";
				case 15:
					return "de-DE";
				case 22:
					return "ja-JP";
				case 28:
					return "pt-PT";
				case 30:
					return "ru-RU";
				case 34:
					return "es-ES";
				case 9:
				default:
					return "en";
			}
		}

		public static void InitLocale()
		{
		}
	}

	[System.Runtime.InteropServices.Guid("6c2f3cc1-50da-4678-b5b4-051d87a95f60")]
	public class EvvirelCommand : Command
	{
		public override string EnglishName => "EvvirelExport5";

		/// <summary>
		/// Only opens the panel; the export itself starts from there.
		/// </summary>
		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			Rhino.UI.Panels.OpenPanelAsSibling(typeof(BeldelinPanelHost).GUID, PanelIds.Layers);
			return Result.Success;
		}
	}



}
