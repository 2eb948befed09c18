/*
 * Parses a string id into a provider and a file id, using the first prefix found in
 * CdeHelper.CDEProviders; strId joins them back with a dot.
 */
using System;
using UnityEngine;

namespace cde
{
	public struct CDEId
	{
		public string provider;
		public string fileId;
		public string strId => $"{provider}.{fileId}";

		public static CDEId? Create(string strId)
		{
			if (string.IsNullOrEmpty(strId))
			{
				return null;
			}
			foreach (var provider in CdeHelper.CDEProviders)
			{
				if (TryGetByProvider(strId, provider, out var cdeId))
				{
					return cdeId;
				}
			}
			return null;
		}

		private static bool TryGetByProvider(string strId, string provider, out CDEId? cdeId)
		{
			cdeId = null;
			if (strId.StartsWith(provider))
			{
				// Skips the prefix and one separator character, so provider "p" with "p.42" gives
				// fileId "42". The first provider in list order that prefixes the string wins.
				cdeId = new CDEId() { provider = provider, fileId = strId.Substring(provider.Length + 1) };
			}
			return cdeId != null;
		}
	}
}
