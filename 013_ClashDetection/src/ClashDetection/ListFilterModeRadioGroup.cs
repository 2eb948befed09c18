/*
 * Radio group of list-filter modes whose options come from a named mode set and whose captions are
 * localized. The static extension class maps each ListFilterModeSet to a fixed list of modes and
 * each mode to its caption text.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace ClashDetection
{
	[Serializable]
	public class ListFilterModeRadioGroup : FilterRadioGroupPresenter<ListFilterMode>
	{
		public ListFilterModeRadioGroup(ListFilterModeSet modeSet, FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab) : base(groupPrefab, itemPrefab)
		{
			// Options are filled in the constructor, so presenters exist before any view is
			// created.
			var options = modeSet.GetModes();
			RefreshOptions(options);
		}

		protected override string GetTitleCaption()
		{
			return $"{UserText.Filters_Including}:";
		}

		protected override bool IsSameOption(ListFilterMode option, ListFilterMode other)
		{
			return option == other;
		}

		protected override string GetOptionCaption(ListFilterMode option)
		{
			return option.GetCaption();
		}
	}

	public static class ListFilterModeExtensions
	{
		public static List<ListFilterMode> GetModes(this ListFilterModeSet modeSet)
		{
			// An unknown set logs an error and yields a new empty list, giving a radio group with
			// no options.
			if (!dict.TryGetValue(modeSet, out var list))
			{
				Debug.LogErrorFormat("Unknown list filter mode set {0}, defaulting to empty set", modeSet);
				list = new List<ListFilterMode>();
			}

			// The dictionary's own list is returned, so for example ANY_NONE gives the same [Any,
			// NoneOf] instance to every caller.
			return list;
		}

		public static string GetCaption(this ListFilterMode mode)
		{
			string result = null;

			switch (mode)
			{
				case ListFilterMode.All:
					result = UserText.Filters_AllOf;
					break;
				case ListFilterMode.Any:
					result = UserText.Filters_AnyOf;
					break;
				case ListFilterMode.NoneOf:
					result = UserText.Filters_NoneOf;
					break;
				// Unhandled modes log a warning and return null as the caption.
				default:
					Debug.LogWarningFormat("Cannot localize list filter mode {0}", mode);
					break;
			}

			return result;
		}

		#region initialize dictionary with mode sets

		static Dictionary<ListFilterModeSet, List<ListFilterMode>> dict = new Dictionary<ListFilterModeSet, List<ListFilterMode>>
		{
			{ ListFilterModeSet.EMPTY, new List<ListFilterMode>() },
			{ ListFilterModeSet.ANY_NONE, new List<ListFilterMode> {ListFilterMode.Any, ListFilterMode.NoneOf}},
			{ ListFilterModeSet.ALL_ANY_NONE, new List<ListFilterMode> {ListFilterMode.All, ListFilterMode.Any, ListFilterMode.NoneOf}},
		};

		#endregion
	}
}
