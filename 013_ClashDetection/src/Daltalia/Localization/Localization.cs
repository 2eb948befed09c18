/*
 * Contract for a language service: switch the current language by name, list languages, localize
 * tokens, and announce each change by event.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Daltalia.Localization
{
	public interface Localization
	{
		Language CurrentLanguage { get; }
		event Action OnLanguageWasChanged;

		bool SetCurrentLanguage(string lang);
		IEnumerable<string> GetLanguagesList();
		string Localize(string techToken);
		bool CanLocalize(string techToken);
	}
}
