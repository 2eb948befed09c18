/*
 * Reads and edits the issue-automation settings of a clash test, meaning the stamp, assignee,
 * priority, deadline, watchers and tags a created issue gets. Reads take each value from the
 * automation's own data when its bit is set in the Fields flags. Otherwise they take it from the
 * preset of the stamp the automation names, looked up by abbreviation. List values come back
 * either merged or as separate own and stamp-derived lists. The advanced readers fold the
 * top-level values and each rule's create-issue action into one de-duplicated list. Setters never
 * mutate the stored automation; they build a fresh copy and hand it to the clash tests manager.
 */
using Evvirel.Clashes;
using System.Collections.Generic;
using ClashDetection.TestPanel;
using amazon.lib;
using vim;
using Date;
using System.Linq;
using aux;

namespace ClashDetection.IssueAutomation
{
	using Marker = vim.Marker;
	/// <summary>
	/// Holds no state; every member is static or an extension method, so each call works only on
	/// the objects passed in.
	/// </summary>
	public static class IssueAutomationHelper
	{
		/// <summary>
		/// False when any link from Data down to IssueAutomation is null or the automation is not
		/// an SClashesTestIssueAutomation; otherwise the answer comes from the automation overload,
		/// which checks only whether AdvancedAutomationData is null.
		/// </summary>
		public static bool IsSimpleAutomation(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation automation && automation.IsSimpleAutomation();
		}

		/// <summary>
		/// Returns null when the automation chain is missing; otherwise it returns the simple-mode
		/// resolution, which may come from the stamp preset instead of the automation's own
		/// assignee field.
		/// </summary>
		public static string GetAutomationAssigneeEmail(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation automation ? automation.GetSimpleAutomationAssigneeEmail() : null;
		}

		public static DerivativeDateData GetAutomationDeadline(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation automation ? automation.GetSimpleAutomationDeadline() : null;
		}

		/// <summary>
		/// Null means no priority could be resolved; the RefNullable wrapper keeps that apart from
		/// a real enum value.
		/// </summary>
		public static RefNullable<Marker.PriorityEnum> GetAutomationPriority(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation automation ? automation.GetSimpleAutomationPriority() : null;
		}

		/// <summary>
		/// Both out lists come back null when there is no automation; otherwise mainList holds the
		/// automation's own watchers and inheritedList those of its stamp, after
		/// MarkersHelper.GetSets has processed the pair.
		/// </summary>
		public static void GetAutomationWatchersEmailsUniqueSeparate(this ClashTestDataWrapper clashTest, out List<string> mainList, out List<string> inheritedList)
		{
			// Only Data is null-conditional here, so the wrapper itself must be non-null.
			if (clashTest.Data?.Revision?.Customization?.IssueAutomation is not SClashesTestIssueAutomation automation)
			{
				mainList = null;
				inheritedList = null;
				return;
			}

			automation.GetSimpleAutomationWatchersEmailsUniqueSeparate(out mainList, out inheritedList);
		}

		public static void GetAutomationTagsUniqueSeparate(this ClashTestDataWrapper clashTest, out List<string> mainList, out List<string> inheritedList)
		{
			// The leading null-conditional lets a null wrapper fall into the branch that sets both
			// lists to null.
			if (clashTest?.Data?.Revision?.Customization?.IssueAutomation is not SClashesTestIssueAutomation automation)
			{
				mainList = null;
				inheritedList = null;
				return;
			}

			automation.GetSimpleAutomationTagsUniqueSeparate(out mainList, out inheritedList);
		}

		/// <summary>
		/// Is simple (has none of rule) or advacned (full rules set) automation doesn't filled
		/// </summary>
		public static bool IsEmptyAutomation(this SClashesTestIssueAutomation automation)
		{
			// Example: a simple automation with Fields 0 is empty. An advanced one with Fields 0
			// but one rule is not empty, and neither is one with no rules but any Fields bit set.
			bool isSimpleAutomation = automation.IsSimpleAutomation();
			bool isAutomationFieldsEmpty = automation.Fields == 0;
			// The advanced branch reads AdvancedAutomationData without a null check because
			// IsSimpleAutomation returned false, which means it is non-null.
			return isSimpleAutomation ? isAutomationFieldsEmpty
				: ((automation.AdvancedAutomationData.AdvancedAutomationRules == null || automation.AdvancedAutomationData.AdvancedAutomationRules.Count == 0)
				&& isAutomationFieldsEmpty);
		}

		/// <summary>
		/// Contains none of set of advanced rules
		/// </summary>
		public static bool IsSimpleAutomation(this SClashesTestIssueAutomation automation)
		{
			// Only this reference decides the mode, so advanced data with an empty or null rules
			// list still counts as advanced.
			return automation.AdvancedAutomationData == null;
		}

		#region Simple automation values extensions
		public static string GetSimpleAutomationStampAbbr(this SClashesTestIssueAutomation automation)
		{
			// No stamp getter is passed, so the abbreviation comes only from the automation's own
			// field; when the ISSUE_STAMP bit is clear, both branches of the resolver fail and the
			// result is null.
			return automation.GetTotalClassSingleValue(SClashesTestIssueAutomation.Field.ISSUE_STAMP, a => a.Stamp, null);
		}

		public static string GetSimpleAutomationAssigneeEmail(this SClashesTestIssueAutomation automation)
		{
			// Falls back to the Assigned value of the named stamp's preset when the ISSUE_ASSIGNEE
			// bit is clear but ISSUE_STAMP is set.
			return automation.GetTotalClassSingleValue(SClashesTestIssueAutomation.Field.ISSUE_ASSIGNEE, a => a.Assignee, s => s.Assigned);
		}

		public static RefNullable<Marker.PriorityEnum> GetSimpleAutomationPriority(this SClashesTestIssueAutomation automation)
		{
			// The stored Prority is an int that EnumUtil.FromInt turns into the enum; the struct
			// overload wraps either source in RefNullable so that a missing value can be null.
			return automation.GetTotalStructSingleValue(SClashesTestIssueAutomation.Field.ISSUE_PRIORITY, a => aux.EnumUtil.FromInt(a.Prority, default(Marker.PriorityEnum)), s => s.Priority);
		}

		public static DerivativeDateData GetSimpleAutomationDeadline(this SClashesTestIssueAutomation automation)
		{
			// Both sources hold an offset rather than a date; DateDataHelper.GetDateData converts
			// it, and a null offset gives null so the caller sees no deadline.
			return automation.GetTotalClassSingleValue(SClashesTestIssueAutomation.Field.ISSUE_DEADLINE,
				a =>
				{
					var offset = a.Deadline;
					if (offset != null) return Date.DateDataHelper.GetDateData(offset);
					return null;
				},
				s =>
				{
					var offset = s.DeadlineOffset;
					if (offset != null) return Date.DateDataHelper.GetDateData(offset);
					return null;
				});
		}

		/// <summary>
		/// Own watchers and stamp watchers are unioned into one list without duplicates; the result
		/// is null only when neither source yields a list.
		/// </summary>
		public static List<string> GetSimpleAutomationWatchersEmailsMerged(this SClashesTestIssueAutomation automation)
		{
			return automation.GetTotalListMergedValue(SClashesTestIssueAutomation.Field.ISSUE_WATHERS, a => a.Wathers, s => s.Watchers);
		}

		/// <summary>
		/// Same merge as the watchers reader, over the ISSUE_TAGS bit and the Tags members.
		/// </summary>
		public static List<string> GetSimpleAutomationTagsMerged(this SClashesTestIssueAutomation automation)
		{
			return automation.GetTotalListMergedValue(SClashesTestIssueAutomation.Field.ISSUE_TAGS, a => a.Tags, s => s.Tags);
		}

		/// <summary>
		/// Keeps own and stamp-derived values apart, after MarkersHelper.GetSets, rather than
		/// merging them.
		/// </summary>
		public static void GetSimpleAutomationWatchersEmailsUniqueSeparate(this SClashesTestIssueAutomation automation, out List<string> automationValues, out List<string> stampValues)
		{
			automation.GetTotalListUniqueSeparateValues(SClashesTestIssueAutomation.Field.ISSUE_WATHERS, a => a.Wathers, s => s.Watchers, out automationValues, out stampValues);
		}

		public static void GetSimpleAutomationTagsUniqueSeparate(this SClashesTestIssueAutomation automation, out List<string> automationValues, out List<string> stampValues)
		{
			automation.GetTotalListUniqueSeparateValues(SClashesTestIssueAutomation.Field.ISSUE_TAGS, a => a.Tags, s => s.Tags, out automationValues, out stampValues);
		}

		public static SAdvancedAutomationActionCreateIssue GetCreateIssueActionBySimpleAutomation(this SClashesTestIssueAutomation automation)
		{
			// Turns the top-level simple settings into a create-issue action with the same values
			// and Fields flags. The two lists are copied, so edits to the action's lists leave the
			// automation's lists untouched, while the other members are assigned directly.
			return new SAdvancedAutomationActionCreateIssue()
			{
				Stamp = automation.Stamp,
				Assignee = automation.Assignee,
				Deadline = automation.Deadline,
				Prority = automation.Prority,
				Tags = automation.Tags != null ? new List<string>(automation.Tags) : null,
				Wathers = automation.Wathers != null ? new List<string>(automation.Wathers) : null,
				Fields = automation.Fields,
			};
		}

        public static SAdvancedAutomationActionCreateIssue GetCreateIssueActionCopy(this SAdvancedAutomationActionCreateIssue createIssueAction)
        {
			// Same copy pattern for an existing action: new list instances, other members assigned
			// as they are.
			return new SAdvancedAutomationActionCreateIssue()
			{
				Stamp = createIssueAction.Stamp,
				Assignee = createIssueAction.Assignee,
				Deadline = createIssueAction.Deadline,
				Prority = createIssueAction.Prority,
				Tags = createIssueAction.Tags != null ? new List<string>(createIssueAction.Tags) : null,
				Wathers = createIssueAction.Wathers != null ? new List<string>(createIssueAction.Wathers) : null,
				Fields = createIssueAction.Fields,
			};
		}

        #endregion

        #region Advanced automation values extensions
        /// <summary>
        /// These advanced readers take a create-issue action instead of an automation; each
        /// resolution path checks data for null first, so a null action gives null or null lists.
        /// </summary>
        public static string GetStampAbbr(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
        {
			return GetTotalClassSingleValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_STAMP, ci => ci.Stamp, s => s.StampAbbr);
		}

		public static string GetAssigneeEmail(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
        {
			return GetTotalClassSingleValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_ASSIGNEE, ci => ci.Assignee, s => s.Assigned);
		}

		public static RefNullable<Marker.PriorityEnum> GetPriority(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
        {
            // Same priority path as simple mode, reading the action's Prority and the stamp
            // preset's Priority.
            return GetTotalStructSingleValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_PRIORITY, ci => EnumUtil.FromInt(ci.Prority, default(Marker.PriorityEnum)), s => s.Priority);
        }

        public static DerivativeDateData GetDeadline(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
        {
            return GetTotalClassSingleValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_DEADLINE, ci =>
            {
				var offset = ci.Deadline;
				if (offset != null) return Date.DateDataHelper.GetDateData(offset);
				return null;
			}, s =>
			{
				var offset = s.DeadlineOffset;
				if (offset != null) return Date.DateDataHelper.GetDateData(offset);
				return null;
			});
		}

		public static List<string> GetWatchersEmailsMerged(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
		{
			return GetTotalListMergedValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_WATHERS, ci => ci.Wathers, s => s.Watchers);
		}

		public static List<string> GetTagsMerged(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData)
        {
			return GetTotalListMergedValue(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_TAGS, ci => ci.Tags, s => s.Tags);
        }

		/// <summary>
		/// Unlike the simple variant, the outputs are named mainValues for the action's own entries
		/// and inheritedValues for those from its stamp.
		/// </summary>
		public static void GetWatchersEmailsUniqueSeparate(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, out List<string> mainValues, out List<string> inheritedValues)
        {
			GetTotalListUniqueSeparateValues(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_WATHERS, ci => ci.Wathers, s => s.Watchers, out mainValues, out inheritedValues);
		}

		public static void GetTagsUniqueSeparate(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, out List<string> mainValues, out List<string> inheritedValues)
		{
			GetTotalListUniqueSeparateValues(data, defaultData, SClashesTestIssueAutomation.Field.ISSUE_TAGS, ci => ci.Tags, s => s.Tags, out mainValues, out inheritedValues);
		}
		#region USE IN PANEL CODE

        /// <summary>
        /// Lazily yields every search set from every condition of every advanced rule, in rule
        /// order and then condition order. Null rule lists, condition lists and search-set lists
        /// are skipped, and a simple automation yields nothing. Because the iterator is deferred,
        /// nothing is read until the caller enumerates.
        /// </summary>
        public static IEnumerable<SSearchSetRef> GetAdvancedAutomationSearchSets(SClashesTestIssueAutomation automation)
        {
            var conditions = automation.AdvancedAutomationData?.AdvancedAutomationRules;
            if (conditions == null) yield break;
            foreach (var rule in conditions)
            {
                if (rule.Conditions == null) continue;
                foreach (var condition in rule.Conditions)
                {
                    if (condition.SearchSets == null) continue;
                    foreach (var searchSet in condition.SearchSets)
                        yield return searchSet;
                }
            }
        }

        /// <summary>
        /// Collects each distinct stamp abbreviation an advanced automation can produce: first the
        /// top-level default, then each rule's create-issue action. Returns null, not an empty
        /// list, when no non-empty value is found. AdvancedAutomationData and each rule's Action
        /// are dereferenced without checks, so both must be non-null; a null CreateIssue just
        /// contributes nothing.
        /// </summary>
        public static List<string> GetAdvancedAutomationStampAbbrsMerged(SClashesTestIssueAutomation automation)
        {
			HashSet<string> values = null;
			// The top-level fields are converted to an action so the same advanced reader can
			// resolve them; the same object is passed with every rule below.
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetStampAbbr(simpleData, null);
			if (!string.IsNullOrEmpty(simpleDataValue))
			{
				values = new HashSet<string>() { simpleDataValue };
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
            {
				foreach (var advAutomationRule in advAutomationRules)
                {
					var advAutomationDataValue = GetStampAbbr(advAutomationRule.Action.CreateIssue, simpleData);
					if (!string.IsNullOrEmpty(advAutomationDataValue))
                    {
						if (values == null)
                        {
							values = new HashSet<string>();
						}
						values.Add(advAutomationDataValue);
					}
				}
			}

			// The HashSet removes duplicates: a default of A and rules giving A and B produce two
			// entries. List order follows the set's enumeration, which HashSet does not specify.
			return values?.ToList();
		}

		/// <summary>
		/// Same pattern as the stamp collector, over assignee emails; a rule whose action lacks the
		/// assignee bit but has a stamp contributes that stamp's Assigned value.
		/// </summary>
		public static List<string> GetAdvancedAutomationAssigneeEmailsMerged(SClashesTestIssueAutomation automation)
		{
			HashSet<string> values = null;
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetAssigneeEmail(simpleData, null);
			if (!string.IsNullOrEmpty(simpleDataValue))
			{
				values = new HashSet<string>() { simpleDataValue };
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
			{
				foreach (var advAutomationRule in advAutomationRules)
				{
					var advAutomationDataValue = GetAssigneeEmail(advAutomationRule.Action.CreateIssue, simpleData);
					if (!string.IsNullOrEmpty(advAutomationDataValue))
					{
						if (values == null)
						{
							values = new HashSet<string>();
						}
						values.Add(advAutomationDataValue);
					}
				}
			}

			return values?.ToList();
		}

        /// <summary>
        /// Like the single-value collectors, but each source gives a list. All items of the default
        /// list and of every rule list are unioned, and an empty list counts as no value.
        /// </summary>
        public static List<string> GetAdvancedAutomationWatcherEmailsMerged(SClashesTestIssueAutomation automation)
        {
			HashSet<string> values = null;
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetWatchersEmailsMerged(simpleData, null);
			if (simpleDataValue != null && simpleDataValue.Count > 0)
			{
				values = new HashSet<string>(simpleDataValue);
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
			{
				foreach (var advAutomationRule in advAutomationRules)
				{
					var advAutomationDataValue = GetWatchersEmailsMerged(advAutomationRule.Action.CreateIssue, simpleData);
					if (advAutomationDataValue != null && advAutomationDataValue.Count > 0)
					{
						if (values == null)
						{
							values = new HashSet<string>();
						}
						foreach (var item in advAutomationDataValue)
						{
							values.Add(item);
						}
					}
				}
			}

			return values?.ToList();
		}


        /// <summary>
        /// Results are kept in a List, so duplicates are found by matching TimeOffset and
        /// TimeOffsetUnits. A rule whose deadline has the same offset and units as an earlier entry
        /// is dropped, leaving the default first and then new rule values in rule order.
        /// </summary>
        public static List<DerivativeDateData> GetAdvancedAutomationDeadlinesMerged(SClashesTestIssueAutomation automation)
        {
			List<DerivativeDateData> values = null;
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetDeadline(simpleData, null);
			if (simpleDataValue != null)
			{
				values = new List<DerivativeDateData>() { simpleDataValue };
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
			{
				foreach (var advAutomationRule in advAutomationRules)
				{
					var advAutomationDataValue = GetDeadline(advAutomationRule.Action.CreateIssue, simpleData);
					if (advAutomationDataValue != null)
					{
						// The first value needs no duplicate check because there is nothing to
						// compare against yet.
						if (values == null)
						{
							values = new List<DerivativeDateData>();
							values.Add(advAutomationDataValue);
						}
						else if (!values.Any(x => x.TimeOffset == advAutomationDataValue.TimeOffset && x.TimeOffsetUnits == advAutomationDataValue.TimeOffsetUnits))
                        {
							values.Add(advAutomationDataValue);
						}
					}
				}
			}

			return values;
		}

		/// <summary>
		/// Same as the deadline collector, with duplicates detected by the wrapped enum Value; each
		/// distinct priority appears once, default first.
		/// </summary>
		public static List<RefNullable<Marker.PriorityEnum>> GetAdvancedAutomationPrioritiesMerged(SClashesTestIssueAutomation automation)
		{
			List<RefNullable<Marker.PriorityEnum>> values = null;
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetPriority(simpleData, null);
			if (simpleDataValue != null)
			{
				values = new List<RefNullable<Marker.PriorityEnum>>() { simpleDataValue };
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
			{
				foreach (var advAutomationRule in advAutomationRules)
				{
					var advAutomationDataValue = GetPriority(advAutomationRule.Action.CreateIssue, simpleData);
					if (advAutomationDataValue != null)
					{
						if (values == null)
						{
							values = new List<RefNullable<Marker.PriorityEnum>>();
							values.Add(advAutomationDataValue);
						}
						else if (!values.Any(x => x.Value == advAutomationDataValue.Value))
						{
							values.Add(advAutomationDataValue);
						}
					}
				}
			}

			return values;
		}

		/// <summary>
		/// Tag counterpart of the watcher collector: the union of the default and per-rule tag
		/// lists, or null when all of them are null or empty.
		/// </summary>
		public static List<string> GetAdvancedAutomationTagsMerged(SClashesTestIssueAutomation automation)
		{
			HashSet<string> values = null;
			var simpleData = GetCreateIssueActionBySimpleAutomation(automation);
			var simpleDataValue = GetTagsMerged(simpleData, null);
			if (simpleDataValue != null && simpleDataValue.Count > 0)
			{
				values = new HashSet<string>(simpleDataValue);
			}

			var advAutomationRules = automation.AdvancedAutomationData.AdvancedAutomationRules;
			if (advAutomationRules != null)
			{
				foreach (var advAutomationRule in advAutomationRules)
				{
					var advAutomationDataValue = GetTagsMerged(advAutomationRule.Action.CreateIssue, simpleData);
					if (advAutomationDataValue != null && advAutomationDataValue.Count > 0)
					{
						if (values == null)
						{
							values = new HashSet<string>();
						}
						foreach (var item in advAutomationDataValue)
						{
							values.Add(item);
						}
					}
				}
			}

			return values?.ToList();
		}

		#endregion


		#region Single values special extensions
		/// <summary>
		/// Adapts struct values to the class-based resolver by wrapping each getter's result in
		/// RefNullable. A null getter stays null, so the resolver treats that source as absent.
		/// </summary>
		public static RefNullable<T> GetTotalStructSingleValue<T>(this SClashesTestIssueAutomation automation, SClashesTestIssueAutomation.Field field, System.Func<SClashesTestIssueAutomation, T> automationValueGetter, System.Func<MarkerPreset, T> stampValueGetter) where T : struct
		{
			return GetTotalClassSingleValue(automation, field,
				automationValueGetter != null ? new System.Func<SClashesTestIssueAutomation, RefNullable<T>>(a => new RefNullable<T>(automationValueGetter(a))) : null,
				stampValueGetter != null ? new System.Func<MarkerPreset, RefNullable<T>>(s => new RefNullable<T>(stampValueGetter(s))) : null);

		}

		/// <summary>
		/// Same wrapping for create-issue actions.
		/// </summary>
		public static RefNullable<T> GetTotalStructSingleValue<T>(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, SClashesTestIssueAutomation.Field field, System.Func<SAdvancedAutomationActionCreateIssue, T> createIssueActionValueGetter, System.Func<MarkerPreset, T> stampValueGetter) where T : struct
        {
			return GetTotalClassSingleValue(data, defaultData, field,
				createIssueActionValueGetter != null ? new System.Func<SAdvancedAutomationActionCreateIssue, RefNullable<T>>(a => new RefNullable<T>(createIssueActionValueGetter(a))) : null,
				stampValueGetter != null ? new System.Func<MarkerPreset, RefNullable<T>>(s => new RefNullable<T>(stampValueGetter(s))) : null);
		}


		/// <summary>
		/// Resolves one value, and the automation's own field takes priority. If the field's bit is
		/// set and a getter exists, that getter's result is returned even when it is null.
		/// Otherwise, with the ISSUE_STAMP bit set, the stamp is looked up by its abbreviation and
		/// the matching Marker field is read through StampsHelper. Example: Fields has only
		/// ISSUE_STAMP and the stamp is found, so asking for the assignee skips the first branch
		/// and returns the stamp's Assigned value.
		/// </summary>
		public static T GetTotalClassSingleValue<T>(this SClashesTestIssueAutomation automation, SClashesTestIssueAutomation.Field field, System.Func<SClashesTestIssueAutomation, T> automationValueGetter, System.Func<MarkerPreset, T> stampValueGetter) where T : class
		{
			T value = null;
			// A set bit with a null automation getter falls through to the stamp branch here,
			// unlike in the action overload.
			if (automation.IsExist(field) && automationValueGetter != null)
			{
				value = automationValueGetter(automation);
			}
			else if (automation.IsExist(SClashesTestIssueAutomation.Field.ISSUE_STAMP))
			{
				if (stampValueGetter != null)
				{
					var stampAbbr = automation.Stamp;
					// An empty abbreviation skips the lookup; when the lookup gives null, the
					// result stays null.
					var stampType = string.IsNullOrEmpty(stampAbbr) ? null : Stamps.Instance.GetStampByABR(stampAbbr);
					if (stampType != null)
					{
						var fieldMapping = field.GetCorrespondingMarkerField();
						// A field with no Marker counterpart gets no stamp value.
						if (fieldMapping.HasValue)
						{
							value = StampsHelper.GetTotalClassSingleValue(fieldMapping.Value, stampValueGetter, stampType.vimStampData, stampType.vimCategoryData);
						}
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Action version of the resolver, where a null action gives null. When the field's bit is
		/// set, only the action getter is consulted, and a null getter yields null without trying
		/// the stamp.
		/// </summary>
		public static T GetTotalClassSingleValue<T>(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, SClashesTestIssueAutomation.Field field, System.Func<SAdvancedAutomationActionCreateIssue, T> createIssueActionValueGetter, System.Func<MarkerPreset, T> stampValueGetter) where T : class
		{
			T value = null;
			if (data != null && data.IsExist(field))
			{
				value = createIssueActionValueGetter != null ? createIssueActionValueGetter(data) : default;
			}
			else if (data != null && data.IsExist(SClashesTestIssueAutomation.Field.ISSUE_STAMP))
			{
				var stampAbbr = data.Stamp;
				var stampType = string.IsNullOrEmpty(stampAbbr) ? null : Stamps.Instance.GetStampByABR(stampAbbr);
				var fieldMapping = field.GetCorrespondingMarkerField();
				// The stamp, the Marker mapping and the stamp getter are all checked together; the
				// mapping is computed even when no stamp was found.
				if (stampType != null && fieldMapping.HasValue && stampValueGetter != null)
				{
					value = StampsHelper.GetTotalClassSingleValue(fieldMapping.Value, stampValueGetter, stampType.vimStampData, stampType.vimCategoryData);
				}
			}
			return value;
		}
		#endregion

		#region List values merged extensions
		/// <summary>
		/// Fetches own and stamp lists separately, then unions them.
		/// </summary>
		public static List<string> GetTotalListMergedValue(this SClashesTestIssueAutomation automation, SClashesTestIssueAutomation.Field field, System.Func<SClashesTestIssueAutomation, List<string>> automationValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter)
		{
			GetTotalListSeparateValues(automation, field, automationValueGetter, stampValueGetter, out var automationValues, out var stampValues);
			return GetMergedValuesList(automationValues, stampValues);
		}

		public static List<string> GetTotalListMergedValue(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, SClashesTestIssueAutomation.Field field, System.Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter)
		{
			GetTotalListSeparateValues(data, defaultData, field, createIssueActionValueGetter, stampValueGetter, out var automationValues, out var stampValues);
			return GetMergedValuesList(automationValues, stampValues);
		}
		#endregion

		#region List values separate extensions
		/// <summary>
		/// The two sources are not alternatives here, as they are in the single-value resolver. The
		/// own list is taken when the field bit is set, and separately the stamp's list is taken
		/// when ISSUE_STAMP is set, so both outputs can be filled. Each output stays null when its
		/// source is absent.
		/// </summary>
		public static void GetTotalListSeparateValues(this SClashesTestIssueAutomation automation, SClashesTestIssueAutomation.Field field,
			System.Func<SClashesTestIssueAutomation, List<string>> automationValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter,
			out List<string> automationValues, out List<string> stampValues)
		{
			automationValues = null;
			stampValues = null;
			if (automation.IsExist(field))
			{
				if (automationValueGetter != null)
				{
					automationValues = automationValueGetter(automation);
				}
			}

			if (automation.IsExist(SClashesTestIssueAutomation.Field.ISSUE_STAMP))
			{
				if (stampValueGetter != null)
				{
					var stampAbbr = automation.Stamp;
					var stampType = string.IsNullOrEmpty(stampAbbr) ? null : Stamps.Instance.GetStampByABR(stampAbbr);
					if (stampType != null)
					{
						var fieldMapping = field.GetCorrespondingMarkerField();
						if (fieldMapping.HasValue)
						{
							stampValues = StampsHelper.GetTotalListMergeValue(fieldMapping.Value, stampValueGetter, stampType.vimStampData, stampType.vimCategoryData);
						}
					}
				}
			}
		}

		/// <summary>
		/// Action version with the same two independent steps; a null action leaves both outputs
		/// null.
		/// </summary>
		public static void GetTotalListSeparateValues(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, SClashesTestIssueAutomation.Field field,
			System.Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter,
			out List<string> mainValues, out List<string> inheritedValues)
		{
			mainValues = null;
			inheritedValues = null;

			if (data != null && data.IsExist(field))
			{
				mainValues = createIssueActionValueGetter != null ? createIssueActionValueGetter(data) : null;
			}

			if (data != null && data.IsExist(SClashesTestIssueAutomation.Field.ISSUE_STAMP))
			{
				var stampAbbr = data.Stamp;
				var stampType = string.IsNullOrEmpty(stampAbbr) ? null : Stamps.Instance.GetStampByABR(stampAbbr);
				if (stampType != null)
				{
					var fieldMapping = field.GetCorrespondingMarkerField();
					if (fieldMapping.HasValue && stampValueGetter != null)
					{
						inheritedValues = StampsHelper.GetTotalListMergeValue(fieldMapping.Value, stampValueGetter, stampType.vimStampData, stampType.vimCategoryData);
					}
				}
			}
		}

		/// <summary>
		/// Runs the separate resolution, passes both lists to MarkersHelper.GetSets and turns each
		/// returned set into a list; a null set becomes a null list.
		/// </summary>
		public static void GetTotalListUniqueSeparateValues(this SClashesTestIssueAutomation automation, SClashesTestIssueAutomation.Field field,
			System.Func<SClashesTestIssueAutomation, List<string>> automationValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter,
			out List<string> automationValues, out List<string> stampValues)
		{
			GetTotalListSeparateValues(automation, field, automationValueGetter, stampValueGetter, out var automationValuesBase, out var stampValuesBase);
			MarkersHelper.GetSets(automationValuesBase, stampValuesBase, out var automationValuesSet, out var stampValuesSet);
			automationValues = automationValuesSet != null ? automationValuesSet.ToList() : null;
			stampValues = stampValuesSet != null ? stampValuesSet.ToList() : null;
		}

		/// <summary>
		/// Action version of the same three steps.
		/// </summary>
		public static void GetTotalListUniqueSeparateValues(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, SClashesTestIssueAutomation.Field field,
			System.Func<SAdvancedAutomationActionCreateIssue, List<string>> createIssueActionValueGetter, System.Func<MarkerPreset, List<string>> stampValueGetter,
			out List<string> mainValues, out List<string> inheritedValues)
		{
			GetTotalListSeparateValues(data, defaultData, field, createIssueActionValueGetter, stampValueGetter, out var mainValuesBase, out var inheritedValuesBase);
			MarkersHelper.GetSets(mainValuesBase, inheritedValuesBase, out var mainValuesSet, out var inheritedValuesSet);
			mainValues = mainValuesSet != null ? mainValuesSet.ToList() : null;
			inheritedValues = inheritedValuesSet != null ? inheritedValuesSet.ToList() : null;
		}
		#endregion

		/// <summary>
		/// Unions two lists with duplicates removed. The result is null only when both inputs are
		/// null, so one null and one empty list give an empty list. Example: a = [x, y] and b = [y,
		/// z] give x, y and z once each, in the set's enumeration order.
		/// </summary>
		public static List<string> GetMergedValuesList(List<string> a, List<string> b)
		{
			if (a == null && b == null) return null;
			var set = new HashSet<string>();
			if (a != null)
			{
				foreach (var item in a)
				{
					set.Add(item);
				}
			}

			if (b != null)
			{
				foreach (var item in b)
				{
					set.Add(item);
				}
			}

			return set.ToList();
		}
		#endregion

		#region Automation values setters extensions
		/// <summary>
		/// Each wrapper setter passes the matching automation setter as a method group; overload
		/// resolution picks the SClashesTestIssueAutomation overload because only it fits the Func
		/// parameter of the generic method.
		/// </summary>
		public static ResultInfo SetAutomationIsAddClashNumberToIssueName(this ClashTestDataWrapper clashTest, bool value)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationIsAddClashNumberToIssueName, value);
		}

		public static ResultInfo SetAutomationIsSyncAllClashes(this ClashTestDataWrapper clashTest, bool value)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationIsSyncAllClashes, value);
		}

		public static ResultInfo SetAutomationStamp(this ClashTestDataWrapper clashTest, string stampAbbr)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationStamp, stampAbbr);
		}

		public static ResultInfo SetAutomationAssignee(this ClashTestDataWrapper clashTest, string email)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationAssignee, email);
		}

		public static ResultInfo SetAutomationPriority(this ClashTestDataWrapper clashTest, RefNullable<Marker.PriorityEnum> priority)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationPriority, priority);
		}

		public static ResultInfo SetAutomationDeadline(this ClashTestDataWrapper clashTest, DerivativeDateData dateData)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationDeadline, dateData);
		}

		public static ResultInfo SetAutomationWatchers(this ClashTestDataWrapper clashTest, List<string> userEmails)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationWatchers, userEmails);
		}

		public static ResultInfo SetAutomationTags(this ClashTestDataWrapper clashTest, List<string> tags)
		{
			return clashTest.SetAutomationValueGeneric(SetAutomationTags, tags);
		}

		/// <summary>
		/// Builds the new automation from the current one, marks the wrapper dirty, then stores the
		/// new object through ClashTestsManager.Instance and returns that call's result. Data,
		/// Revision and Customization are dereferenced directly, so they must be non-null. The
		/// current automation goes straight to the setter, which reads its members. The dirty flag
		/// is set before the manager call, whatever that call returns.
		/// </summary>
		public static ResultInfo SetAutomationValueGeneric<T>(this ClashTestDataWrapper clashTest, System.Func<SClashesTestIssueAutomation, T, SClashesTestIssueAutomation> setter, T value)
		{
			var oldAutomation = clashTest.Data.Revision.Customization.IssueAutomation;
			var result = setter(oldAutomation, value);
			clashTest.IsDataDirty = true;

			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, result, true);
		}

		/// <summary>
		/// Switches the test to advanced mode: the top-level values are replaced by
		/// defaultIssueData and the rule set is attached, then stored the same way as in the
		/// generic setter.
		/// </summary>
		public static ResultInfo SetAdvancedAutomationData(this ClashTestDataWrapper clashTest, SAdvancedAutomationData advancedAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
			var result = SetAdvancedAutomationData(clashTest.Data.Revision.Customization.IssueAutomation, advancedAutomation, defaultIssueData);
			clashTest.IsDataDirty = true;

			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, result, true);
		}

		/// <summary>
		/// Switches back to simple mode, keeping the advanced defaults as the simple values.
		/// </summary>
		public static ResultInfo SetSimpleAutomationByAdvancedDefaults(this ClashTestDataWrapper clashTest, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
			var result = SetSimpleAutomationByAdvancedDefaults(clashTest.Data.Revision.Customization.IssueAutomation, defaultIssueData);
			clashTest.IsDataDirty = true;

			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, result, true);
		}

		/// <summary>
		/// Returns a new automation equal to the base except for this flag; Fields is left alone
		/// because the flag has no bit. The lists are copied, while AdvancedAutomationData is
		/// shared with the base.
		/// </summary>
		public static SClashesTestIssueAutomation SetAutomationIsAddClashNumberToIssueName(this SClashesTestIssueAutomation baseAutomation, bool value)
		{
			return new SClashesTestIssueAutomation
			{
				Fields = baseAutomation.Fields,
				IsAddClashNumberToIssueName = value,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		/// <summary>
		/// Same copy with only IsSyncAllClashes replaced.
		/// </summary>
		public static SClashesTestIssueAutomation SetAutomationIsSyncAllClashes(this SClashesTestIssueAutomation baseAutomation, bool value)
		{
			return new SClashesTestIssueAutomation
			{
				Fields = baseAutomation.Fields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = value,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationStamp(this SClashesTestIssueAutomation baseAutomation, string stampAbbr)
		{
			// The ISSUE_STAMP bit follows the argument, set for a non-empty abbreviation and
			// cleared for null or empty, while the given string is stored either way.
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_STAMP, !string.IsNullOrEmpty(stampAbbr));
			return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = stampAbbr,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationAssignee(this SClashesTestIssueAutomation baseAutomation, string email)
		{
			// Same rule for the assignee: the bit is set only for a non-empty email, and the
			// string is stored as given.
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_ASSIGNEE, !string.IsNullOrEmpty(email));
			return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = email,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationPriority(this SClashesTestIssueAutomation baseAutomation, RefNullable<Marker.PriorityEnum> priority)
		{
            // A null priority clears the ISSUE_PRIORITY bit and stores 0; otherwise the enum is
            // stored as its int value.
            bool changedValue = priority != null;
            var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_PRIORITY, changedValue);
            return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = changedValue ? (int)priority.Value : 0,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationDeadline(this SClashesTestIssueAutomation baseAutomation, DerivativeDateData dateData)
		{
			// The deadline is stored as an offset produced by DateDataHelper.GetCDDateOffset; null
			// clears both the bit and the stored value.
			bool changedValue = dateData != null;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_DEADLINE, changedValue);
			return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = dateData != null ? Date.DateDataHelper.GetCDDateOffset(dateData) : null,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationWatchers(this SClashesTestIssueAutomation baseAutomation, List<string> userEmails)
		{
			// The bit is set only for a non-empty list. The given list, even an empty one, is
			// stored without copying, so the new automation shares it with the caller; the tags
			// list is still copied.
			bool changedValue = userEmails != null && userEmails.Count > 0;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_WATHERS, changedValue);
			return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = baseAutomation.Tags != null ? new List<string>(baseAutomation.Tags) : null,
				Wathers = userEmails,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

		public static SClashesTestIssueAutomation SetAutomationTags(this SClashesTestIssueAutomation baseAutomation, List<string> tags)
		{
			// Same rule for tags: the bit is set only for a non-empty list, and the list is stored
			// without a copy.
			bool changedValue = tags != null && tags.Count > 0;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseAutomation.Fields, SClashesTestIssueAutomation.Field.ISSUE_TAGS, changedValue);
			return new SClashesTestIssueAutomation
			{
				Fields = (int)newFields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = baseAutomation.Assignee,
				Stamp = baseAutomation.Stamp,
				Tags = tags,
				Wathers = baseAutomation.Wathers != null ? new List<string>(baseAutomation.Wathers) : null,
				Prority = baseAutomation.Prority,
				Deadline = baseAutomation.Deadline,
				AdvancedAutomationData = baseAutomation.AdvancedAutomationData
			};
		}

        #endregion

        /// <summary>
        /// The action setters mirror the automation setters, building a new action with one value
        /// and its Fields bit changed and copying the list members they do not replace.
        /// </summary>
        public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionStamp(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, string stampAbbr)
		{
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)(baseCreateIssueAction?.Fields ?? 0), SClashesTestIssueAutomation.Field.ISSUE_STAMP, !string.IsNullOrEmpty(stampAbbr));
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = stampAbbr,
				Assignee = baseCreateIssueAction.Assignee,
				Deadline = baseCreateIssueAction.Deadline,
				Prority = baseCreateIssueAction.Prority,
				Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
				Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
				Fields = (int)newFields,
			};
		}

		public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionAssignee(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, string email)
		{
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields, SClashesTestIssueAutomation.Field.ISSUE_ASSIGNEE, !string.IsNullOrEmpty(email));
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = baseCreateIssueAction.Stamp,
				Assignee = email,
				Deadline = baseCreateIssueAction.Deadline,
				Prority = baseCreateIssueAction.Prority,
				Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
				Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
				Fields = (int)newFields,
			};
		}

		/// <summary>
		/// A null priority clears the bit and stores 0, as in the automation setter.
		/// </summary>
		public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionPriority(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, RefNullable<Marker.PriorityEnum> priority)
		{
			bool changedValue = priority != null;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields, SClashesTestIssueAutomation.Field.ISSUE_PRIORITY, changedValue);
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = baseCreateIssueAction.Stamp,
				Assignee = baseCreateIssueAction.Assignee,
				Deadline = baseCreateIssueAction.Deadline,
				Prority = changedValue ? (int)priority.Value : 0,
				Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
				Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
				Fields = (int)newFields,
			};
		}

		/// <summary>
		/// Same offset conversion as the automation deadline setter.
		/// </summary>
		public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionDeadline(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, DerivativeDateData dateData)
		{
			bool changedValue = dateData != null;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields, SClashesTestIssueAutomation.Field.ISSUE_DEADLINE, changedValue);
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = baseCreateIssueAction.Stamp,
				Assignee = baseCreateIssueAction.Assignee,
				Deadline = dateData != null ? Date.DateDataHelper.GetCDDateOffset(dateData) : null,
				Prority = baseCreateIssueAction.Prority,
				Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
				Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
				Fields = (int)newFields,
			};
		}

		/// <summary>
		/// Stores the caller's list uncopied; the bit is set only when it has items.
		/// </summary>
		public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionWatchers(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, List<string> userEmails)
		{
			bool changedValue = userEmails != null && userEmails.Count > 0;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields, SClashesTestIssueAutomation.Field.ISSUE_WATHERS, changedValue);
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = baseCreateIssueAction.Stamp,
				Assignee = baseCreateIssueAction.Assignee,
				Deadline = baseCreateIssueAction.Deadline,
				Prority = baseCreateIssueAction.Prority,
				Tags = baseCreateIssueAction.Tags != null ? new List<string>(baseCreateIssueAction.Tags) : null,
				Wathers = userEmails,
				Fields = (int)newFields,
			};
		}

		public static SAdvancedAutomationActionCreateIssue SetCreateIssueActionTags(this SAdvancedAutomationActionCreateIssue baseCreateIssueAction, List<string> tags)
		{
			bool changedValue = tags != null && tags.Count > 0;
			var newFields = SetFieldsState((SClashesTestIssueAutomation.Field)baseCreateIssueAction.Fields, SClashesTestIssueAutomation.Field.ISSUE_TAGS, changedValue);
			return new SAdvancedAutomationActionCreateIssue
			{
				Stamp = baseCreateIssueAction.Stamp,
				Assignee = baseCreateIssueAction.Assignee,
				Deadline = baseCreateIssueAction.Deadline,
				Prority = baseCreateIssueAction.Prority,
				Tags = tags,
				Wathers = baseCreateIssueAction.Wathers != null ? new List<string>(baseCreateIssueAction.Wathers) : null,
				Fields = (int)newFields,
			};
		}

		/// <summary>
		/// Copies every create-issue value and its Fields from defaultIssueData into the top level,
		/// so the advanced collectors later read them as the default action. The two flags come
		/// from the base, and advancedAutomation is attached by reference. defaultIssueData is
		/// dereferenced, so it must be non-null.
		/// </summary>
		public static SClashesTestIssueAutomation SetAdvancedAutomationData(this SClashesTestIssueAutomation baseAutomation, SAdvancedAutomationData advancedAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
            // advacned should have full fill simple data
            return new SClashesTestIssueAutomation
			{
				Fields = defaultIssueData.Fields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = defaultIssueData.Assignee,
				Stamp = defaultIssueData.Stamp,
				Tags = defaultIssueData.Tags != null ? new List<string>(defaultIssueData.Tags) : null,
				Wathers = defaultIssueData.Wathers != null ? new List<string>(defaultIssueData.Wathers) : null,
				Prority = defaultIssueData.Prority,
				Deadline = defaultIssueData.Deadline,
				AdvancedAutomationData = advancedAutomation
			};
		}

		/// <summary>
		/// Same as entering advanced mode, except AdvancedAutomationData becomes null, so
		/// IsSimpleAutomation is true for the result.
		/// </summary>
		public static SClashesTestIssueAutomation SetSimpleAutomationByAdvancedDefaults(this SClashesTestIssueAutomation baseAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
			return new SClashesTestIssueAutomation
			{
				Fields = defaultIssueData.Fields,
				IsAddClashNumberToIssueName = baseAutomation.IsAddClashNumberToIssueName,
				IsSyncAllClashes = baseAutomation.IsSyncAllClashes,
				Assignee = defaultIssueData.Assignee,
				Stamp = defaultIssueData.Stamp,
				Tags = defaultIssueData.Tags != null ? new List<string>(defaultIssueData.Tags) : null,
				Wathers = defaultIssueData.Wathers != null ? new List<string>(defaultIssueData.Wathers) : null,
				Prority = defaultIssueData.Prority,
				Deadline = defaultIssueData.Deadline,
				AdvancedAutomationData = null,
			};
		}

		#region Helpers
		/// <summary>
		/// Sets or clears the given bits and returns the result; the compound assignment changes
		/// only the local parameter. Example: starting from STAMP | TAGS, clearing TAGS gives
		/// STAMP, and setting ASSIGNEE gives STAMP | TAGS | ASSIGNEE.
		/// </summary>
		private static SClashesTestIssueAutomation.Field SetFieldsState(SClashesTestIssueAutomation.Field originalFields, SClashesTestIssueAutomation.Field changedFields, bool changedFieldState)
		{
			if (changedFieldState == false)
			{
				return originalFields &= ~changedFields;
			}

			return originalFields |= changedFields;
		}

		/// <summary>
		/// Maps an automation field to the Marker field the stamp resolvers read. Any other value,
		/// including a combination of bits, maps to null, and the resolvers then leave the stamp
		/// value empty.
		/// </summary>
		private static Marker.Field? GetCorrespondingMarkerField(this SClashesTestIssueAutomation.Field automationField)
		{
			switch (automationField)
			{
				case SClashesTestIssueAutomation.Field.ISSUE_STAMP: return Marker.Field.StampAbbr;		// 1
				case SClashesTestIssueAutomation.Field.ISSUE_ASSIGNEE: return Marker.Field.Assigned;	// 2
				case SClashesTestIssueAutomation.Field.ISSUE_PRIORITY: return Marker.Field.Priority;	// 4
				case SClashesTestIssueAutomation.Field.ISSUE_DEADLINE: return Marker.Field.Deadline;	// 8
				case SClashesTestIssueAutomation.Field.ISSUE_WATHERS: return Marker.Field.Watchers;	// 16
				case SClashesTestIssueAutomation.Field.ISSUE_TAGS: return Marker.Field.Tags;			// 32
				default: return null;
			}
		}
		#endregion
	}
}
