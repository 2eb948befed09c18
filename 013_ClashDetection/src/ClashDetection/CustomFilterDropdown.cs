/*
 * Dropdown host that gives filter presenters separate parent transforms for radio groups and for
 * custom content, and reports its panel as a gesture blocker only while expanded.
 */
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;

namespace ClashDetection
{
	public class CustomFilterDropdown : DropdownWithCanvas, IFilterRadioGroupHolder
	{
		[Header("CustomFilter Dropdown")]
		[SerializeField] RectTransform dropdownRT = null;
		[SerializeField] RectTransform radioGroupsHolder = null;
		[SerializeField] RectTransform customContentHolder = null;

		public RectTransform RectTransform => dropdownRT;

		public FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab)
		{
			return prefab.Spawn(radioGroupsHolder);
		}

		public T SpawnCustomView<T>(T prefab) where T : Component
		{
			return prefab.Spawn(customContentHolder);
		}

		/// <summary>
		/// Adds dropdownRT only when expanded, so a closed dropdown blocks no gestures.
		/// </summary>
		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			if (Expanded)
			{
				list.Add(dropdownRT);
			}
		}
	}
}
