/*
 * Holds scene references for the ignore-clashes popup: its content components, list builder,
 * search-set picker and wizard buttons.
 */
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IgnoreClashes;
using info;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class IgnoreClashesPopupView : PopupBaseView
	{
		public IgnoreClashesTogglesComponent ToggleComponent;
		public RectTransform TogglesContent;
		public SearchSetsContent SearchSetsContent;
		public RulesListComponent RulesListComponent;

		public CustomHeightListBuilder5 ListBuilder;

		public SimpleSearchSetPickerDropdown SearchSetPickerDropdown;

		public Button ButtonSkipAll;
		public Button ButtonBack;
		public Button ButtonNext;
	}
}
