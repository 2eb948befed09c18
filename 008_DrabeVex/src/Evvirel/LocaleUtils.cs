/*
 * Registry key and value names, plus a private lookup turning integer locale codes into culture
 * tags.
 */
using Microsoft.Win32;

namespace Evvirel
{
	public static class LocaleUtils
	{
		public const string keyLanguage = "CurrentLanguage_h413354046";
		public const string subKeyDefault = @"Software\Daltalia\Evvirel";

		public static void InitLocale()
		{
		}

		private static string GetLanguageNameByLocale(int locale)
		{
			// The search is split at 15 before exact matches: for example, 22 takes the else
			// branch and gives ja-JP, while unmatched codes such as 7 fall through to en.
			if(locale <= 15)
			{
				if(locale == 6)
				{
					return "zh-CN";
				}
				if(locale == 14)
				{
					return "fr-FR";
				}
				if(locale == 15)
				{
					return "de-DE";
				}
			}
			else
			{
				if(locale == 22)
				{
					return "ja-JP";
				}
				if(locale == 28)
				{
					return "pt-PT";
				}
				if(locale == 30)
				{
					return "ru-RU";
				}
				if(locale == 34)
				{
					return "es-ES";
				}
			}
			return "en";
		}
	}
}
