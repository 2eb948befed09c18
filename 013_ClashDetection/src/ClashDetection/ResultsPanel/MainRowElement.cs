/*
 * View for one row of the clash list. It forwards toggle, expand, click and right-click input as
 * events, and shows the selection, name, expand arrow and separator lines as its owner sets them.
 * The expand arrow depends on two separately set flags, so each of the two setters refreshes it.
 */
using ClashDetection;
using UnityEngine;
using UnityEngine.Events;
using SelInspector;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class MainRowElement : MonoBehaviour
	{
		/// <summary>
		/// Member order matches the ExpandStyleController state indices 0, 1 and 2.
		/// </summary>
		private enum ExpandState { HIDDEN, EXPANDED, COLLAPSED }

		[SerializeField] private RectTransform RectTransform;
		[SerializeField] private Text NameCaption;
		[SerializeField] private ui6.MultiStateButton6 SelectedStyleController;
		[SerializeField] private ui6.MultiStateButton6 ExpandStyleController;
		[SerializeField] private Button ToggleClickArea;
		[SerializeField] private GameObject FlexObject;
		[SerializeField] private GameObject smallLine;
		[SerializeField] private GameObject boldLine;
		[SerializeField] private RightClickArea rightClickArea;
		
		public ButtonStateController ButtonStateController;
		
		private bool canBeExpanded;
		private bool expanded;

		public event System.Action OnToggleClicked;
		public event System.Action OnExpandClicked;
		public event System.Action OnClicked;
		public event System.Action OnRightClicked;
		
		private void Awake()
		{
			ToggleClickArea.onClick.AddListener(delegate { OnToggleClicked?.Invoke();});
			ExpandStyleController.OnClick.AddListener(delegate { OnExpandClicked?.Invoke();});
			SelectedStyleController.OnClick.AddListener(delegate { OnClicked?.Invoke(); });
			rightClickArea.onRightClick += delegate { OnRightClicked?.Invoke();};
		}
		
		public void SetIsBoldLineEnabled(bool value)
		{
			// Compares first, so an unchanged value does not call SetActive again.
			if(boldLine.activeSelf != value) 
				boldLine.SetActive(value);
		}

		public void SetIsHierarchyFlexEnalbed(bool value)
		{
			FlexObject.SetActive(value);
		}

		public void SetPosition(float x, float y)
		{
			// y is a downward offset and is negated because anchored y grows upward; y 40 places
			// the row at anchored y -40.
			RectTransform.anchoredPosition = new Vector2(x, -y);
		}

		public bool IsMouseHover(Vector2 mousePos)
		{
			// The mouse point is converted with AdoptUIToScreen before the rectangle test.
			mousePos = aux.UnityHelpers.AdoptUIToScreen(mousePos);
			return RectTransformUtility.RectangleContainsScreenPoint(RectTransform, mousePos);
		}

		public void SetName(string value)
		{
			NameCaption.text = value;
		}

		public void SetIsSelected(bool value)
		{
			SelectedStyleController.SetState(value ? 1 : 0);
		}

		public void SetIsExpanded(bool value)
		{
			expanded = value;
			RefreshExpandStatus();
		}

		public void SetCanBeExpanded(bool value)
		{
			canBeExpanded = value;
			RefreshExpandStatus();
		}

		private void RefreshExpandStatus()
		{
			// A row that cannot expand shows HIDDEN whatever expanded holds; otherwise expanded
			// picks EXPANDED (1) or COLLAPSED (2).
			var state = ExpandState.HIDDEN;
			
			if (canBeExpanded == true)
			{
				state = expanded ? ExpandState.EXPANDED : ExpandState.COLLAPSED;
			}
			
			ExpandStyleController.SetState((int) state);
		}
	}
}
