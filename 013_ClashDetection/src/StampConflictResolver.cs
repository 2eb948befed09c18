/*
 * Resolves an abbreviation clash when a stamp preset is imported. It finds a three-character
 * abbreviation not used by any current stamp, builds the localized texts for the conflict dialog,
 * and on import renames the incoming preset to that abbreviation while keeping its old
 * abbreviation at the start of its title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Daltalia.Localization;

using aux;

using vim;

public sealed class StampConflictResolver : PresetsConflictResolver
{
    /// <summary>
    /// Candidates run from "000" to "999" first. From index 1000 on, the index minus 1000 is
    /// written as three letters starting at 'A' (65). MaxNumberSize is 26 cubed, the upper bound of
    /// the search loop.
    /// </summary>
    private const int CaptionSize = 3;
    private const int MaxFormatNumber = 1000;
    private const int AlphaStart = 65;
    private const int AlphaSize = 26;
    private const int MaxNumberSize = 17576;

    /// <summary>
    /// The unique abbreviation is computed here only for display; ResolveConflictInternal searches
    /// again when the choice is applied. If no free code exists, that part of the text comes out
    /// empty.
    /// </summary>
    protected override StampsPresetConflictData GetConflictData(StampPresetConflict conflict)
    {
        var resolvedStamp = conflict.ConflictedPreset;

        var uniqueStampAbbr = GetUniqueStampAbbr(resolvedStamp.StampAbbr);
        var resolvedAbrTitle = string.Format("{0} - {1} {2}", uniqueStampAbbr, resolvedStamp.StampAbbr, resolvedStamp.title);
        var newAbrTitle = string.Format("{0} - {1}", resolvedStamp.StampAbbr, resolvedStamp.title);
        var existingAbrTitle = string.Format("{0} - {1}", conflict.ExistPreset.StampAbbr, conflict.ExistPreset.title);

        LocalizationImpl locImpl = LocalizationImpl.Instance;

        return new StampsPresetConflictData
        {
            ConflictTitle = locImpl.Localize("There is already a template with the same abbreviation"),
            ImportText = string.Format(locImpl.Localize("<b>Import</b> (new) {0} <b>as</b> {1}"), newAbrTitle, resolvedAbrTitle),
            SkipText = string.Format(locImpl.Localize("<b>Skip</b> (new) {0}"), conflict.ConflictedPreset.title),
            ConflictText = string.Format(locImpl.Localize("Existing template: (ex) {0}"), existingAbrTitle),
            SecondConflictText = string.Format(locImpl.Localize("Imported template: (new) {0}"), newAbrTitle),
            ApplyToAllText = locImpl.Localize("Apply the similar choice for the next {0} template conflicts")
        };
    }

    /// <summary>
    /// Returns null when no free abbreviation is left. Otherwise it changes the conflicted preset
    /// in place. The title is rewritten before the abbreviation is replaced so that it keeps the
    /// old one: abbreviation "FIR" with title "Fire" becomes title "FIR Fire" with the first free
    /// code, such as "000".
    /// </summary>
    protected override MarkerPreset ResolveConflictInternal(StampPresetConflict conflict)
    {
        var resolvedStamp = conflict.ConflictedPreset;

        var uniqueAbr = GetUniqueStampAbbr(resolvedStamp.StampAbbr);

        if (string.IsNullOrEmpty(uniqueAbr))
        {
            return null;
        }

        resolvedStamp.title = string.Format("{0} {1}", resolvedStamp.StampAbbr, resolvedStamp.title);
        resolvedStamp.StampAbbr = uniqueAbr;

        return resolvedStamp;
    }

    /// <summary>
    /// Collects the existing abbreviations once into a set, then tries candidates in order and
    /// returns the first one not in use, or null after MaxNumberSize tries.
    /// </summary>
    private string GetUniqueStampAbbr(string oldName)
    {
        var stampAbbrs = new HashSet<string>(LSingleton<Stamps>.Instance.GetStamps().Select(x => x.ABR));

        for (int i = 0; i < MaxNumberSize; i++)
        {
            var abbr = i < MaxFormatNumber ? i.ToString("D" + CaptionSize) : ConvertNumberToChars(i - MaxFormatNumber, CaptionSize);

            if (!stampAbbrs.Contains(abbr))
            {
                return abbr;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the number in base 26 from the rightmost character, keeping only the lowest size
    /// digits. Example: 27 with size 3 gives 'B' (27 % 26 = 1), then 'B' (1 % 26), then 'A', so
    /// "ABB"; 0 gives "AAA".
    /// </summary>
    private string ConvertNumberToChars(int number, int size)
    {
        StringBuilder str = new StringBuilder(new string(' ', size));

        for (int i = size - 1; i >= 0; i--)
        {
            str[i] = (char)(AlphaStart + number % AlphaSize);

            number /= AlphaSize;
        }

        return str.ToString();
    }
}
