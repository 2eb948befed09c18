/*
 * Fixed leading header of the results panel, implementing IHeader. It cannot be moved, dragged or
 * dropped onto, but it can be resized and reports hover over its body or its right border. Its
 * toggle turns a click into a select-all or unselect-all request, based on the state last given to
 * SetToggleState, and its sort area raises OnSortClicked.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class MainHeader : MonoBehaviour, IHeader
	{
		/// <summary>
		/// The member order doubles as ToggleButton state indices 0, 1 and 2.
		/// </summary>
		public enum eToggleState { NoneSelected, AllSelected, SomeSelecte}

		public bool IsEnabled { get; set; } = true;
		public bool IsMain => true;
		public float Width => LayoutElement.minWidth;
		public int MinWidth => HeadersBuilderHelper.MainHeaderMinWidth;

		public event System.Action OnSortClicked;
		public event System.Action OnSelectAllVisibleRequest;
		public event System.Action OnUnselectAllVisibleRequest;
		
		[SerializeField] private RectTransform RectTransform;
		[SerializeField] private LayoutElement LayoutElement;
		[SerializeField] private ui6.MultiStateButton6 ToggleButton;
		[SerializeField] private RectTransform RightBorderRT;
		[SerializeField] private Button SortClickArea;
		
		private eToggleState currentToggleState;
		
		private void Awake()
		{
			ToggleButton.OnClick.AddListener(OnMainSelectionToggleClickHandler);
			SortClickArea.onClick.AddListener(delegate { OnSortClicked?.Invoke();});
		}

		public void SetPosition(float x)
		{

		}

		public void SetWidth(float value)
		{
			// Clamped to MainHeaderMinWidth, so 120 becomes 150; the rounded width is stored in
			// HeadersBuilderHelper so that SaveData persists it.
			value = Mathf.Max(value, HeadersBuilderHelper.MainHeaderMinWidth);
			HeadersBuilderHelper.MainHeaderWidth = Mathf.RoundToInt(value);
			LayoutElement.minWidth = value;
		}

		public void SetToggleState(eToggleState state)
		{
			currentToggleState = state;
			ToggleButton.SetState((int) state);
		}
		
		public bool DoBodyConsumeHover(Vector2 mousePos)
		{
			return RectTransformUtility.RectangleContainsScreenPoint(RectTransform, mousePos);
			
		}

		public bool DragStartHandelr(Vector2 mousePos)
		{
			return false;
		}

		private void OnMainSelectionToggleClickHandler()
		{
			// Only the all-selected state unselects; both none-selected and some-selected request
			// select-all.
			if (currentToggleState == eToggleState.AllSelected)
				OnUnselectAllVisibleRequest?.Invoke();
			else
				OnSelectAllVisibleRequest?.Invoke();
		}

		public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
		{
			eHeaderGestureConsumer result = eHeaderGestureConsumer.None;

			mousePos = UnityHelpers.AdoptUIToScreen(mousePos);

			// The border is tested first, so a point inside both the border and the body counts as
			// the border.
			if (RectTransformUtility.RectangleContainsScreenPoint(RightBorderRT, mousePos))
				result = eHeaderGestureConsumer.HeaderBorder;
			else if (RectTransformUtility.RectangleContainsScreenPoint(RectTransform, mousePos))
				result = eHeaderGestureConsumer.HeaderBody;

			return result;
		}

		public eHeaderDropSide GetDropSide(Vector2 pos)
		{
			return eHeaderDropSide.None;
		}
	}
}
