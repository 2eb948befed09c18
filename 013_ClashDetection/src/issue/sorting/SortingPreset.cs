/*
 * Holds a complete sorting choice: primary and secondary type with direction, and the unread-first
 * flag. It can be built from a vim preset, from two ISortingOptionsProvider instances or from
 * PlayerPrefs. SaveSorting and LoadSorting map it onto integer PlayerPrefs entries under keys
 * formed by appending fixed suffixes to a caller-given prefix. IsSame compares two presets field
 * by field.
 */
using System;
using UnityEngine;
using ui6;
using vim;

namespace issue.sorting
{
    public class SortingPreset
    {
        /// <summary>
        /// The default is status ascending, then creation date descending, with unread markers
        /// first. Its fields are public, so a write to them changes what every reader of DEFAULT
        /// sees.
        /// </summary>
        public static readonly SortingPreset DEFAULT = new SortingPreset
        {
            primary = new SortingOption
            {
                type = SortingType.Status,
                isAscending = true
            },
            secondary = new SortingOption
            {
                type = SortingType.CreationDate,
                isAscending = false
            },
            unreadFirst = true
        };
        
        /// <summary>
        /// A value type, so assigning an option copies it rather than sharing it.
        /// </summary>
        public struct SortingOption
        {
            public SortingType type;
            public bool isAscending;
        }

        public SortingOption primary;
        public SortingOption secondary;
        public bool unreadFirst;

        /// <summary>
        /// Suffixes appended to the caller's prefix. With prefix "p", the keys are "p1type",
        /// "p1order", "p2type", "p2order" and "p3".
        /// </summary>
        private const string PRIMARY_KEY = "1";
        private const string SECONDARY_KEY = "2";
        private const string UNREADSTATE_KEY = "3";
        private const string TYPE_KEY = "type";
        private const string ASCENDING_KEY = "order";

        public SortingPreset()
        {

        }

        /// <summary>
        /// Integer types from the vim preset go through EnumUtil.FromInt with LastUpdateDate given
        /// as the default.
        /// </summary>
        public SortingPreset(MarkerFilterPreset.SortingPreset vimPreset)
        {            
            primary = new SortingOption
            {
                isAscending = vimPreset.Primary.IsAscending,
                type = aux.EnumUtil.FromInt(vimPreset.Primary.Type, SortingType.LastUpdateDate)
            };

            secondary = new SortingOption
            {
                isAscending = vimPreset.Secondary.IsAscending,
                type = aux.EnumUtil.FromInt(vimPreset.Secondary.Type, SortingType.LastUpdateDate)
            };

            unreadFirst = vimPreset.UnreadFirst;
        }

        /// <summary>
        /// Reads each provider once, so the preset is a snapshot and does not follow later changes
        /// in the pickers.
        /// </summary>
        public SortingPreset(ISortingOptionsProvider primaryProvider, ISortingOptionsProvider secondaryProvider, bool unreadFirst)
        {
            primary = new SortingOption
            {
                isAscending = primaryProvider.GetAscending(),
                type = primaryProvider.GetSortingType()
            };

            secondary = new SortingOption
            {
                isAscending = secondaryProvider.GetAscending(),
                type = secondaryProvider.GetSortingType()
            };

            this.unreadFirst = unreadFirst;
        }

        /// <summary>
        /// All five values must match. other must be non-null.
        /// </summary>
        public bool IsSame(SortingPreset other)
        {
            return primary.type == other.primary.type &&
                   primary.isAscending == other.primary.isAscending &&
                   secondary.type == other.secondary.type &&
                   secondary.isAscending == other.secondary.isAscending &&
                   other.unreadFirst == unreadFirst;
        }

        /// <summary>
        /// Types are stored as their enum integer and booleans as 1 or 0.
        /// </summary>
        public static void SaveSorting(string keyPrefix, SortingPreset preset)
        {
            SaveOption(keyPrefix + PRIMARY_KEY, preset.primary);
            SaveOption(keyPrefix + SECONDARY_KEY, preset.secondary);
            SaveUnreadFirstState(keyPrefix + UNREADSTATE_KEY, preset.unreadFirst);
        }

        /// <summary>
        /// Each value falls back to its own default when its key is absent, so a partly saved
        /// preset still loads.
        /// </summary>
        public static SortingPreset LoadSorting(string keyPrefix,
            SortingType defaultPrimaryType, bool defaultPrimaryAscending,
                SortingType defaultSecondaryType, bool defaultSecondaryAscending, bool defaultUnreadFirstState)
        {
            var primary = LoadOption(keyPrefix + PRIMARY_KEY, defaultPrimaryType, defaultPrimaryAscending);
            var secondary = LoadOption(keyPrefix + SECONDARY_KEY, defaultSecondaryType, defaultSecondaryAscending);
            var unreadFirst = LoadUnreadState(keyPrefix + UNREADSTATE_KEY, defaultUnreadFirstState);

            return new SortingPreset
            {
                primary = primary,
                secondary = secondary,
                unreadFirst = unreadFirst
            };
        }

        private static void SaveOption(string keyPrefix, SortingOption option)
        {
            PlayerPrefs.SetInt(keyPrefix + TYPE_KEY, (int)option.type);
            PlayerPrefs.SetInt(keyPrefix + ASCENDING_KEY, option.isAscending ? 1 : 0);
        }

        private static void SaveUnreadFirstState(string keyPrefix, bool value)
        {
            PlayerPrefs.SetInt(keyPrefix, (value ? 1 : 0));
        }

        private static SortingOption LoadOption(string keyPrefix, SortingType defaultType, bool defaultAscending)
        {
            // The default is written as an integer so that an absent key returns it unchanged.
            var rawType = PlayerPrefs.GetInt(keyPrefix + TYPE_KEY, (int)defaultType);
            var rawAscending = PlayerPrefs.GetInt(keyPrefix + ASCENDING_KEY, defaultAscending ? 1 : 0);

            // EnumUtil.FromInt receives the caller's default type alongside the stored integer.
            var type = aux.EnumUtil.FromInt(rawType, defaultType);

            // Only a stored 1 means ascending; any other stored integer reads as descending.
            return new SortingOption
            {
                type = type,
                isAscending = rawAscending == 1
            };
        }

        private static bool LoadUnreadState(string keyPrefix, bool defaultState)
        {
            // Only a stored 1 turns unread-first on.
            return PlayerPrefs.GetInt(keyPrefix, defaultState ? 1 : 0) == 1;
        }
    }
}
