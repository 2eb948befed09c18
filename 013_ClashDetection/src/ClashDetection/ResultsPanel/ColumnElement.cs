/*
 * Base behaviour for one cell of a results-panel column. Subclasses route their own UI input into
 * the click, right-click and double-click events through the protected Fire methods, and the owner
 * drives layout through SetPosition, SetWidth and SetIsActive. Subclasses customise through the
 * empty virtual hooks, and Release runs BeforeRecycle before handing the object to Recycle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public abstract class ColumnElement : MonoBehaviour, IColumnElement
	{
		[SerializeField] protected RectTransform RectTransform;
		[SerializeField] protected LayoutElement LayoutElement;
		[SerializeField] private SelInspector.ButtonStateController ButtonStateController;
		[SerializeField] private Image rightBorder;
		
		/// <summary>
		/// Tint of the right border while the cell is not selected; SetIsSelected swaps it with
		/// white.
		/// </summary>
		private static Color defaultRightBorderColor  = new Color(0.8705882f, 0.8705882f, 0.8705882f);
		private static Color selectedRightBorderColor = Color.white;

		/// <summary>
		/// Written only by SetMinWidth and readable by subclasses.
		/// </summary>
		protected int minWidth
		{
			get;
			private set;
		}

		public float Width => LayoutElement.minWidth;
		public GameObject GameObj => gameObject;

		public event System.Action OnClicked;
		public event System.Action OnRightClicked;
		public event System.Action OnDoubleClicked;

		protected void FireDoubleClickEvent()
		{
			OnDoubleClicked?.Invoke();
		}
		
		protected void FireRightClickEvent()
		{
			OnRightClicked?.Invoke();
		}

		protected void FireClickEvent()
		{
			OnClicked?.Invoke();
		}
		
		public void SetIsActive(bool value)
		{
			// Compares first, so an unchanged state does not call SetActive again.
			if (gameObject.activeSelf != value)
				GameObj.SetActive(value);
		}

		public virtual void SetIsSelected(bool value)
		{
			if (rightBorder != null)
				rightBorder.color = value ? selectedRightBorderColor : defaultRightBorderColor;
		}

		public void SetPosition(float x)
		{
			RectTransform.anchoredPosition = new Vector2(x, RectTransform.anchoredPosition.y);
		}

		/// <summary>
		/// Returns the order among siblings in the hierarchy, not the x value given to SetPosition.
		/// </summary>
		public int GetPosition()
		{
			return RectTransform.GetSiblingIndex();
		}

		public void SetWidth(float value)
		{
			// Only a real change resizes the cell and runs OnWidthChangeHandler, so subclasses
			// react once per change.
			if (RectTransform.sizeDelta.x != value)
			{
				RectTransform.sizeDelta = new Vector2(value, RectTransform.sizeDelta.y);
				OnWidthChangeHandler();
			}
		}

		public void SetMinWidth(int value)
		{
			minWidth = value;
		}

		public void Release()
		{
			BeforeRecycle();
			this.Recycle<ColumnElement>();
		}

		public SelInspector.ButtonStateController GetButtonStateController() => ButtonStateController;

		public virtual void BeforeRecycle()
		{
			
		}

		public virtual void OnWidthChangeHandler()
		{
			
		}

		public virtual void SetIsViewOnlyMode(bool value)
		{

		}
	}
}
