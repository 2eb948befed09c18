/*
 * Inspector-assigned references to the picker's filter, the three linked scroll columns (main,
 * icon, toggle), the row prefabs and the main checkbox.
 */
using SSet;
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
	public class SearchSetPickerComponentView : MonoBehaviour
	{
		public SimpleFilterViewImpl5 Filter;

		public ScrollRect MainScroll;

		public ScrollRect IconScroll;

		public ScrollRect ToggleScroll;

		public LinkedScrolls LinkedScrolls;

		public SearchSetPickerSetMainView SetMainViewPrefab;

		public SearchSetPickerIconElement SetIconViewPrefab;

		public SearchSetPickerToggleView ToggleViewPrefab;

		public MultistateCheckbox MainCheckbox;

		public GameObject MainCheckboxContent;
	}
}
