using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using aux;
using settings;

namespace Daltalia.Localization
{
	/// <summary>
	/// The viewer's localisation: one Language per file StreamingAssets/Localization/*.json (a
	/// serialised Language: id, name, shortName, reservLanguage, defaultLan, dictionary). The current
	/// language follows the settings' CurrentLanguage, whose enum names are the languages' ids.
	/// A token with no text in the current language, nor in its reserve language, is shown as it is.
	/// </summary>
	public class LocalizationImpl : Localization
	{
		public static LocalizationImpl Instance
		{
			get { return LSingleton<LocalizationImpl>.Instance; }
		}

		public static bool IsInstantiated()
		{
			return LSingleton<LocalizationImpl>.IsInstantiated();
		}

		/// <summary>
		/// Creates the instance and joins it to the settings' language.
		/// </summary>
		public static void Initialize()
		{
			var settingsParams = Singleton<SettingsService>.Instance.CurrentSettings;
			Instance.SetCurrentLanguage(settingsParams.CurrentLanguage.ToString());
			settingsParams.OnCurrentLanguageWasChanged += lang => Instance.SetCurrentLanguage(lang.ToString());
		}

		private readonly List<Language> languages = new List<Language>();

		public Language CurrentLanguage { get; private set; }

		public CultureInfo currentCulture { get; private set; }

		public event Action OnLanguageWasChanged;

		public LocalizationImpl()
		{
			var folder = Path.Combine(Application.streamingAssetsPath, "Localization");
			if (Directory.Exists(folder))
			{
				foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f))
				{
					var language = JsonConvert.DeserializeObject<Language>(File.ReadAllText(file));
					if (language != null && !string.IsNullOrEmpty(language.id))
					{
						languages.Add(language);
					}
				}
			}
			if (languages.Count == 0)
			{
				languages.Add(new Language { id = SupportedLanguageEnum.English.ToString(), name = "English", shortName = "en", defaultLan = true });
			}
			CurrentLanguage = languages.FirstOrDefault(l => l.defaultLan) ?? languages[0];
			currentCulture = CultureOf(CurrentLanguage);
		}

		public Language Language(string lang)
		{
			return languages.FirstOrDefault(l => l.id == lang);
		}

		/// <summary>
		/// An unknown language leaves the current one; the event fires only on a change.
		/// </summary>
		public bool SetCurrentLanguage(string lang)
		{
			var language = Language(lang);
			if (language == null)
			{
				return false;
			}
			if (language != CurrentLanguage)
			{
				CurrentLanguage = language;
				currentCulture = CultureOf(language);
				OnLanguageWasChanged?.Invoke();
			}
			return true;
		}

		public IEnumerable<string> GetLanguagesList()
		{
			return languages.Select(l => l.id);
		}

		public string Localize(string techToken)
		{
			string text;
			return TryLocalize(techToken, out text) ? text : techToken;
		}

		/// <summary>
		/// The context names the caller (an element's full name), for the log of missing tokens.
		/// </summary>
		public string Localize(string techToken, string context)
		{
			string text;
			if (TryLocalize(techToken, out text))
			{
				return text;
			}
			if (!string.IsNullOrEmpty(techToken) && !CurrentLanguage.defaultLan)
			{
				Debug.Log($"Localization: no {CurrentLanguage.id} text for \"{techToken}\" ({context})");
			}
			return techToken;
		}

		public bool CanLocalize(string techToken)
		{
			string text;
			return TryLocalize(techToken, out text);
		}

		private bool TryLocalize(string techToken, out string text)
		{
			text = null;
			if (string.IsNullOrEmpty(techToken))
			{
				return false;
			}
			if (CurrentLanguage.dictionary != null && CurrentLanguage.dictionary.TryGetValue(techToken, out text))
			{
				return true;
			}
			var reserve = string.IsNullOrEmpty(CurrentLanguage.reservLanguage) ? null : Language(CurrentLanguage.reservLanguage);
			return reserve != null && reserve.dictionary != null && reserve.dictionary.TryGetValue(techToken, out text);
		}

		private static CultureInfo CultureOf(Language language)
		{
			try
			{
				return string.IsNullOrEmpty(language.shortName) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(language.shortName);
			}
			catch (CultureNotFoundException)
			{
				return CultureInfo.InvariantCulture;
			}
		}
	}
}
