/*
 * Converts filter rules, presets and sorting settings between the local filter types and the
 * records exchanged with the marker API, and builds a few ready-made rule sets. Static tables fix
 * which rule types are current, which come from marker properties and which concern stamps. A rule
 * type missing from the localization table counts as deprecated and is left out when rules are
 * written back. Loading passes API rules through CreateLocalRulesFromApi, which turns numeric ids
 * into enum values and filter-set numbers into modes and then runs migrations. Saving goes the
 * other way through CreateApiRulesFromLocal and CreateApiSortingFromLocal, and other helpers order
 * presets, make their names unique and compare rule lists.
 */
using System.Collections.Generic;
using vim;
using aux;
using issue.sorting;
using System.Linq;
using UnityEngine;

namespace issue.filter
{
    using Marker = vim.Marker;
    public static class IssueFiltersHelper
    {
        /// <summary>
        /// Pairs a preset with its position so List.Sort can order presets. CompareTo looks only at
        /// the position and never at the preset itself.
        /// </summary>
        public class ApiPresetSortContainer : System.IComparable<ApiPresetSortContainer>
        {
            public MarkerFilterPreset data { get; private set; }
            private int order;

            public ApiPresetSortContainer(MarkerFilterPreset model, int order)
            {
                this.data = model;
                this.order = order;
            }

            public int CompareTo(ApiPresetSortContainer other)
            {
                return order.CompareTo(other.order);
            }
        }
        #region Constants

        public const string AnyStampId = "78f63fa3-0bfa-44ec-928f-5c92bab647f2";
        /// <summary>
        /// Id of the pseudo-tag for markers with no tags. TagCoreFilter always treats it as an
        /// existing tag and also writes the same text out as a literal, so a change here must be
        /// matched there.
        /// </summary>
        public const string currentUserStringId = "_Current_User_Key_";
        public const string NoTagStringId = "_No_Tag_Key_";

        /// <summary>
        /// These texts are repeated as literals in ruleType2localizationKey below rather than
        /// referenced, so changing one does not change the other.
        /// </summary>
        public const string byStampColorString = "By stamp color";
        public const string byStampCategoryString = "By stamp category";
        public const string byStampTemplateString = "By stamp";
        public const string byCreatedFromString = "Created from";
        public const string byTypeString = "By type";
        public const string byAssigneeString = "By assignee";
        public const string byPriorityString = "By priority";
        public const string byStatusString = "By status";
        public const string byReporterString = "By reporter";
        public const string byWatchersString = "By watchers";
        public const string byTagsString = "By tag";
        public const string bySheetsString = "By sheets";
        public const string byDisciplineString = "By discipline";
        public const string byCategoryString = "By category";
        public const string byLevelString = "By level";
        public const string byAreaString = "By area";
        public const string byRoomString = "By room";
        public const string bySpaceString = "By space";
        public const string byZoneString = "By zone";
        public const string byTest = "By test";
        public const string bySourceFile = "By source file";
        public const string byGrid1 = "By grid x";
        public const string byGrid2 = "By grid y";
        public const string byPrivacy = "By privacy";
        public const string byAttachedDocs = "By attached docs";
        public const string byRFI = "By RFI";
        public const string byRFIStatus = "By RFI status";
        public const string byDeadline = "By deadline";
        public const string byCreatedDate = "By created date";
        public const string byClosedDate = "By closed date";
        public const string byAssigneeCompany = "By assignee company";
        public const string byAssigneeLocation = "By assignee location";
        public const string byAssigneeDepartment = "By assignee department";
        public const string bySheetTags = "By sheet tag";

        #endregion Constants

        #region available rule types

        /// <summary>
        /// Source of allRuleTypes. A rule type with an entry here is current, and one without is
        /// deprecated, which also makes GetLocalizationString throw for it. It must stay declared
        /// above allRuleTypes, because static field initializers run in textual order and
        /// allRuleTypes reads its keys.
        /// </summary>
        static Dictionary<IssueFilterRuleType, string> ruleType2localizationKey = new Dictionary<IssueFilterRuleType, string>
        {
            { IssueFilterRuleType.ByStampColor, "By stamp color" },
            { IssueFilterRuleType.ByStampCategory, "By stamp category" },
            { IssueFilterRuleType.ByCreatedFrom, "Created from" },
            { IssueFilterRuleType.ByAssigne, "By assignee" },
            { IssueFilterRuleType.ByPriority, "By priority" },
            { IssueFilterRuleType.ByStatus, "By status" },
            { IssueFilterRuleType.ByReporter, "By reporter" },
            { IssueFilterRuleType.ByWatchers, "By watchers" },
            { IssueFilterRuleType.ByTag, "By tag" },
            { IssueFilterRuleType.BySheets, "By sheets" },
            { IssueFilterRuleType.ByDiscipline, "By discipline" },
            { IssueFilterRuleType.ByCategory, "By category" },
            { IssueFilterRuleType.ByLevel, "By level" },
            { IssueFilterRuleType.ByTest, "By test" },
            { IssueFilterRuleType.BySourceFile, "By source file" },
            { IssueFilterRuleType.ByGridX, "By grid x" },
            { IssueFilterRuleType.ByGridY, "By grid y" },
            { IssueFilterRuleType.ByPrivacy, "By privacy" },
            { IssueFilterRuleType.ByAttachedDocs, "By attached docs" },
            { IssueFilterRuleType.ByProcoreRFIType, "By RFI" },
            { IssueFilterRuleType.ByProcoreRFIStatus, "By RFI status" },
            { IssueFilterRuleType.ByDeadline, "By deadline" },
            { IssueFilterRuleType.ByCreatedDate, "By created date" },
            { IssueFilterRuleType.ByClosedDate, "By closed date" },
            { IssueFilterRuleType.ByType3, "By type" },
            { IssueFilterRuleType.ByStamp2, "By stamp" },
            { IssueFilterRuleType.ByArea, "By area" },
            { IssueFilterRuleType.ByRoom, "By room" },
            { IssueFilterRuleType.BySpace, "By space" },
            { IssueFilterRuleType.ByZone, "By zone" },
            { IssueFilterRuleType.ByAssigneeCompany, "By assignee company" },
            { IssueFilterRuleType.ByAssigneeLocation, "By assignee location" },
            { IssueFilterRuleType.ByAssigneeDepartment, "By assignee department" },
            { IssueFilterRuleType.BySheetTags, "By sheet tag" },
        };

        /// <summary>
        /// IsReadableIds is true only for these types. Status, priority, stamp color, privacy,
        /// created-from, attached-doc, RFI and date types are not included.
        /// </summary>
        static HashSet<IssueFilterRuleType> rulesWithReadableTypeIds = new HashSet<IssueFilterRuleType>
        {
            IssueFilterRuleType.ByAssigne,
            IssueFilterRuleType.ByReporter,
            IssueFilterRuleType.ByWatchers,
            IssueFilterRuleType.ByTag,
            IssueFilterRuleType.ByDiscipline,
            IssueFilterRuleType.ByCategory,
            IssueFilterRuleType.ByLevel,
            IssueFilterRuleType.ByArea,
            IssueFilterRuleType.ByRoom,
            IssueFilterRuleType.BySpace,
            IssueFilterRuleType.ByZone,
            IssueFilterRuleType.ByTest,
            IssueFilterRuleType.BySourceFile,
            IssueFilterRuleType.ByGridX,
            IssueFilterRuleType.ByGridY,
            IssueFilterRuleType.ByStampCategory,
            IssueFilterRuleType.ByStamp2,
            IssueFilterRuleType.ByAssigneeCompany,
            IssueFilterRuleType.ByAssigneeLocation,
            IssueFilterRuleType.ByAssigneeDepartment,
            IssueFilterRuleType.BySheetTags,
        };

        /// <summary>
        /// Only these eleven marker properties have a rule type. GetRuleType throws for any other
        /// property, and GetPropRuleTypes returns these values.
        /// </summary>
        static Dictionary<Marker.PropEnum, IssueFilterRuleType> prop2ruleType = new Dictionary<Marker.PropEnum, IssueFilterRuleType>
        {
            {Marker.PropEnum.Discipline, IssueFilterRuleType.ByDiscipline},
            {Marker.PropEnum.Category, IssueFilterRuleType.ByCategory},
            {Marker.PropEnum.Level, IssueFilterRuleType.ByLevel},
            {Marker.PropEnum.Area, IssueFilterRuleType.ByArea},
            {Marker.PropEnum.Room, IssueFilterRuleType.ByRoom},
            {Marker.PropEnum.Space, IssueFilterRuleType.BySpace},
            {Marker.PropEnum.Zone, IssueFilterRuleType.ByZone},
            {Marker.PropEnum.Test, IssueFilterRuleType.ByTest},
            {Marker.PropEnum.SourceFile, IssueFilterRuleType.BySourceFile},
            {Marker.PropEnum.GridLine1, IssueFilterRuleType.ByGridX},
            {Marker.PropEnum.GridLine2, IssueFilterRuleType.ByGridY},
        };

        private static readonly List<IssueFilterRuleType> StampsRuleTypes = new List<IssueFilterRuleType>()
        {
            IssueFilterRuleType.ByStamp2,
            IssueFilterRuleType.ByStampCategory,
        };
        #endregion available rule types

        #region Filter utils
        /// <summary>
        /// For example, ByProcoreCoordinationIssueStatus and Unknown have no localization entry, so
        /// they count as deprecated and CreateApiRulesFromLocal drops them.
        /// </summary>
        public static bool IsDeprecated(this IssueFilterRuleType filterType)
        {
            return !allRuleTypes.Contains(filterType);
        }

        /// <summary>
        /// Built once when the type initializes, from the keys of ruleType2localizationKey.
        /// </summary>
        public static HashSet<IssueFilterRuleType> allRuleTypes = new HashSet<IssueFilterRuleType>(ruleType2localizationKey.Keys);


        /// <summary>
        /// Uses the dictionary indexer, so a deprecated or Unknown type throws
        /// KeyNotFoundException. Check IsDeprecated first when the type may come from stored data.
        /// </summary>
        public static string GetLocalizationString(this IssueFilterRuleType type)
        {
            return ruleType2localizationKey[type];
        }

        public static bool IsReadableIds(this IssueFilterRuleType type)
        {
            return rulesWithReadableTypeIds.Contains(type);
        }

        public static IssueFilterRuleType GetRuleType(this Marker.PropEnum property)
        {
            return prop2ruleType[property];
        }

        /// <summary>
        /// Returns a new set on each call, so callers can change it without touching prop2ruleType.
        /// </summary>
        public static HashSet<IssueFilterRuleType> GetPropRuleTypes()
        {
            return new HashSet<IssueFilterRuleType>(prop2ruleType.Values);
        }

        public static HashSet<IssueFilterRuleType> GetStampsRuleTypes()
        {
            // Copies the list into a new set, so callers can change the result freely.
            return new HashSet<IssueFilterRuleType>(StampsRuleTypes);
        }

        /// <summary>
        /// Presets whose GUID is not in the map get position 1000. For example, with map {A:2, B:0}
        /// and list [A, B, C], the result is [B, A, C]. The caller's variable is pointed at a new
        /// list, so the original list object is not reordered. List.Sort is not stable, so presets
        /// with equal positions, including all unmapped ones, may not keep their input order.
        /// </summary>
        public static void SortListByOrderMap(ref List<MarkerFilterPreset> list, Dictionary<System.Guid, int> orderMap)
        {
            var pairs = new List<ApiPresetSortContainer>();
            foreach (var p in list)
            {
                int order;
                if (!orderMap.TryGetValue(p.GUID, out order))
                {
                    order = 1000;
                }
                pairs.Add(new ApiPresetSortContainer(p, order));
            }

            pairs.Sort();
            list = pairs.ConvertAll(p => p.data);
        }

        /// <summary>
        /// Renames the preset in place until its name matches no other preset in fullList and no
        /// PresetCore name in all. The suffix is always added to the original name, so if "Plan"
        /// and "Plan 1" are both taken the preset becomes "Plan 2". It is compared by reference, so
        /// the preset is not counted as its own clash.
        /// </summary>
        public static void AssignUniqueName(MarkerFilterPreset preset, List<MarkerFilterPreset> fullList, List<PresetCore> all)
        {
            var n = preset.Name;
            var counter = 0;
            while (fullList.Exists(p => p != preset && p.Name == preset.Name)
                || all.Exists(p => p.nameStr == preset.Name))
            {
                preset.Name = string.Format("{0} {1}", n, ++counter);
            }
        }

        /// <summary>
        /// Rules go through CreateLocalRulesFromApi, so unknown types are dropped and migrations
        /// applied. The sorting wrapper is created only when the API preset has sorting, and is
        /// otherwise null.
        /// </summary>
        public static IssuePresetsListView.PresetCreateData CreatePresetDataFromApi(MarkerFilterPreset apiPreset)
        {
            var rules = CreateLocalRulesFromApi(apiPreset.notNullRules());
            // Presets shared with everyone become SHARED presets; every other share setting
            // becomes PERSONAL.
            var type = apiPreset.Share == MarkerFilterPreset.ShareEnum.Everyone ? PresetCore.pType.SHARED : PresetCore.pType.PERSONAL;

            SortingPreset sorting = null;
            if (apiPreset.Sorting != null)
            {
                sorting = new SortingPreset(apiPreset.Sorting);
            }

            return new IssuePresetsListView.PresetCreateData(apiPreset.GUID, apiPreset.Name, rules, sorting, false, type);
        }

        /// <summary>
        /// Maps the API filter-set number to a mode. Any value other than 0, 1 or 2, such as -1 or
        /// 3, falls back to OR.
        /// </summary>
        public static IssueFilterMode FilterSetToFilterMode(int mode)
        {
            switch (mode)
            {
                case 0: return IssueFilterMode.AND;
                case 1: return IssueFilterMode.OR;
                case 2: return IssueFilterMode.NOT;
                default: return IssueFilterMode.OR;
            }
        }

        /// <summary>
        /// Enum.IsDefined keeps an arbitrary number from the API from becoming an undeclared enum
        /// value. Such numbers become Unknown, which the caller then drops.
        /// </summary>
        private static IssueFilterRuleType GetTypeById(int id)
        {
            if (System.Enum.IsDefined(typeof(IssueFilterRuleType), id))
            {
                return (IssueFilterRuleType)id;
            }
            else
            {
                return IssueFilterRuleType.Unknown;
            }
        }

        /// <summary>
        /// Skips Unknown and the two coordination-issue types. If two API rules share a type, the
        /// later one overwrites the earlier. Items are copied into a new set, so duplicate items
        /// collapse to one.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> CreateLocalRulesFromApi(List<MarkerFilterPreset.Rule> apiRules)
        {
            var dictionary = new Dictionary<IssueFilterRuleType, FilteringRule>();
            foreach (MarkerFilterPreset.Rule r in apiRules)
            {
                var type = GetTypeById(r.RuleType);
                if (type != IssueFilterRuleType.Unknown &&
                    type != IssueFilterRuleType.ByProcoreCoordinationIssueStatus &&
                    type != IssueFilterRuleType.ByProcoreCoordinationIssueType)
                {
                    var filterMode = FilterSetToFilterMode(r.FilterSet);
                    var rule = new FilteringRule(new HashSet<string>(r.Items), filterMode);
                    dictionary[type] = rule;
                }
            }
            if (dictionary.ContainsKey(IssueFilterRuleType.ByCreatedFrom))
            {
                CreatedFromSelected2DMigration.Apply(dictionary);
            }
            // Checked after the created-from migration has already changed the dictionary, so that
            // migration's result is what this check sees.
            if (TypeStampMigration.IsRequired(dictionary))
            {
                TypeStampMigration.Apply(dictionary);
            }
            return dictionary;
        }

        /// <summary>
        /// Deprecated types are skipped, so a rule loaded before its type was removed from the
        /// localization table is not written back. Items are copied into a new list, and the mode
        /// and type enums are stored as their integer values.
        /// </summary>
        public static List<MarkerFilterPreset.Rule> CreateApiRulesFromLocal(IFilteringPreset preset)
        {
            var rules = new List<MarkerFilterPreset.Rule>();
            foreach (var rule in preset.GetRules())
            {
                if (!rule.Key.IsDeprecated())
                {
                    var type = rule.Key;
                    var filteringRule = rule.Value;

                    var apiRule = new MarkerFilterPreset.Rule();
                    apiRule.Items = new List<string>(filteringRule.ids);
                    apiRule.FilterSet = (int)(filteringRule.filterMode);
                    apiRule.RuleType = (int)(type);
                    rules.Add(apiRule);
                }
            }
            return rules;
        }

        /// <summary>
        /// A null preset gives a null API sorting. primary and secondary are dereferenced without
        /// checks, so a non-null preset must have both set.
        /// </summary>
        public static MarkerFilterPreset.SortingPreset CreateApiSortingFromLocal(SortingPreset preset)
        {
            if (preset == null)
            {
                return null;
            }

            return new MarkerFilterPreset.SortingPreset
            {
                Primary = new MarkerFilterPreset.SortingPreset.Option
                {
                    Type = (int)preset.primary.type,
                    IsAscending = preset.primary.isAscending
                },
                Secondary = new MarkerFilterPreset.SortingPreset.Option
                {
                    Type = (int)preset.secondary.type,
                    IsAscending = preset.secondary.isAscending
                },
                UnreadFirst = preset.unreadFirst
            };
        }

        #endregion Filter utils

        #region Preset utils

        /// <summary>
        /// Looks up each model's loaded API preset by GUID. A model with no loaded preset is logged
        /// and skipped, so the result can be shorter than the input but keeps its order.
        /// </summary>
        public static List<MarkerFilterPreset> GetApiPresets(List<MarkerFilterPresetModel> presets)
        {
            var apiPresets = new List<MarkerFilterPreset>();
            foreach (var presetModel in presets)
            {
                var apiPreset = Marker.api.FilterPresets.GetLoaded(presetModel.GUID);
                if (apiPreset != null)
                {
                    apiPresets.Add(apiPreset);
                }
                else
                {
                    Debug.LogError("UpdatePresetRules: could not find api preset to update: " + presetModel.nameStr);
                }
            }

            return apiPresets;
        }

        /// <summary>
        /// Lists of different lengths are never equal. Otherwise each rule in aList must match some
        /// rule in bList, in any order. Matches are not paired one to one, so [X, X] against [X, Y]
        /// also counts as the same.
        /// </summary>
        public static bool IsSame(List<MarkerFilterPreset.Rule> aList, List<MarkerFilterPreset.Rule> bList)
        {
            if (aList.Count != bList.Count)
            {
                return false;
            }

            bool sameRules = aList.TrueForAll(a => bList.Exists(b => IsSame(a, b)));
            return sameRules;
        }

        /// <summary>
        /// Filter set, type and item count are compared first. Items are then matched by string
        /// value in any order, with the same unpaired matching as the list overload.
        /// </summary>
        public static bool IsSame(MarkerFilterPreset.Rule a, MarkerFilterPreset.Rule b)
        {
            // is filter set the same?
            if (a.FilterSet != b.FilterSet)
            {
                return false;
            }

            // is type the same?
            if (a.RuleType != b.RuleType)
            {
                return false;
            }

            // is size of values the same?
            if (a.Items.Count != b.Items.Count)
            {
                return false;
            }

            // any unique values?
            bool sameItems = a.Items.TrueForAll(aitem => b.Items.Exists(bitem => aitem == bitem));
            return sameItems;
        }

        /// <summary>
        /// Delegates ordering to MarkerFilterPresetModel.CompareTo.
        /// </summary>
        public class PresetComparer : IComparer<MarkerFilterPresetModel>
        {
            public int Compare(MarkerFilterPresetModel x, MarkerFilterPresetModel y)
            {
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Collects the names of all presets in the list and lets DocumentHelper.GenerateNewName
        /// pick a name not among them.
        /// </summary>
        public static string GetUniqueName(string name, List<PresetCore> list)
        {
            var project_list = list.ConvertAll(f => f.nameStr);
            return DocumentHelper.GenerateNewName(name, project_list);
        }

        /// <summary>
        /// Returns one zero per decimal digit of count. For example, 5 gives "0", 10 gives "00"
        /// because 10 ≤ 10 moves on to degree 2, and 123 gives "000". Zero or a negative count
        /// gives "0".
        /// </summary>
        public static string GetFormat(int count)
        {
            int degree = 1;
            string zeroes = "0";
            while (Mathf.Pow(10, degree) <= count)
            {
                ++degree;
                zeroes += "0";
            }
            return zeroes;
        }

        /// <summary>
        /// Same renaming as the three-argument overload, but it checks only the presets in
        /// fullList.
        /// </summary>
        public static void AssignUniqueName(MarkerFilterPreset preset, List<MarkerFilterPreset> fullList)
        {
            var n = preset.Name;
            var counter = 0;
            while (fullList.Exists(p => p != preset && p.Name == preset.Name))
            {
                preset.Name = string.Format("{0} {1}", n, ++counter);
            }
        }

        #endregion Preset utils

        #region Issue filter mode
        /// <summary>
        /// Any filter set not handled here yields an empty list.
        /// </summary>
        public static List<IssueFilterMode> GetPossibleModes(this IssueFilterSet filterSet)
        {
            var modes = new List<IssueFilterMode>();
            switch (filterSet)
            {
                case IssueFilterSet.AND_OR_NOT:
                    modes.Add(IssueFilterMode.AND);
                    modes.Add(IssueFilterMode.OR);
                    modes.Add(IssueFilterMode.NOT);
                    break;
                case IssueFilterSet.OR_NOT:
                    modes.Add(IssueFilterMode.OR);
                    modes.Add(IssueFilterMode.NOT);
                    break;
                case IssueFilterSet.OR:
                    modes.Add(IssueFilterMode.OR);
                    break;
            }
            return modes;
        }

        /// <summary>
        /// Any mode not handled here returns null.
        /// </summary>
        public static string GetLocalizationKey(this IssueFilterMode mode)
        {
            switch (mode)
            {
                case IssueFilterMode.AND:
                    return "All";
                case IssueFilterMode.NOT:
                    return "None of";
                case IssueFilterMode.OR:
                    return "Any";
            }
            return null;
        }

        #endregion Issue filter mode

        #region Issue presets

        /// <summary>
        /// Rules for open issues that have the given document attached: status is none of Closed,
        /// and the attached-doc rule matches the document's string id.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> GetIssuesWithAttachedDocPresetRules(cde.CDEId id)
        {
            return new Dictionary<IssueFilterRuleType, FilteringRule>
            {
                { IssueFilterRuleType.ByStatus, GetStatusNotClosedRule()},
                { IssueFilterRuleType.ByAttachedDocs, GetAttachedDocRule(id)},
            };
        }

        /// <summary>
        /// Single rule that excludes closed issues through NOT mode.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> GetCurrentIssuesPresetRules()
        {
            return new Dictionary<IssueFilterRuleType, FilteringRule>
            {
                { IssueFilterRuleType.ByStatus, GetStatusNotClosedRule()},
            };
        }

        private static FilteringRule GetAttachedDocRule(cde.CDEId id)
        {
            return new FilteringRule(new HashSet<string> { id.strId }, IssueFilterMode.OR);
        }

        private static FilteringRule GetStatusNotClosedRule()
        {
            return new FilteringRule(GetStatusesIds(Marker.StatusEnum.Closed), IssueFilterMode.NOT);
        }

        /// <summary>
        /// Converts each status to its filter id through StatusCoreFilter.ConvertToId and returns
        /// them as a set.
        /// </summary>
        private static HashSet<string> GetStatusesIds(params Marker.StatusEnum[] list)
        {
            return new HashSet<string>(list.ToList().ConvertAll(s => StatusCoreFilter.ConvertToId(s)));
        }

        #endregion Issue filter presets
    }
}
