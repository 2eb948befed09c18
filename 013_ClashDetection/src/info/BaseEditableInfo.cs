/*
 * Drives the shared controls of an editable info row: a visibility holder, an edit toggle whose
 * click forwards to a caller-supplied action, a background tint, and a warning icon with a
 * tooltip. Subclasses push state through the protected Refresh, either as a Data struct or as
 * loose arguments. The IClearable path resets the same widgets to their idle state.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace info
{
	public class BaseEditableInfo : MonoBehaviour, IChangeVisible, IClearable
	{
		[Header("BaseEditableInfo")]
		[SerializeField] private GameObject holder;
		[SerializeField] private RectTransform editBtnHolder;
		[SerializeField] private ToggleButton6 editBtn;
		[SerializeField] protected Image bg;
		[SerializeField] private GameObject warningHolder;
		[SerializeField] private StaticTooltip warningTooltip;

		public RectTransform EditBtnTransform => editBtnHolder;

		private System.Action editHandler;

		//----------------------------------------------------------------

		#region Data structure
		public struct Data
		{
			public bool isEditable;
			public System.Action EditHandler;
			public bool showSelectionBackground;
			public bool isEditingNow;
			public string warningCaption;
		}

		#endregion

		//----------------------------------------------------------------
		protected virtual void Awake()
		{
			// The listener is added once and calls through the editHandler field, so replacing the
			// handler later needs no re-subscription.
			editBtn.OnClick.AddListener(new UnityEngine.Events.UnityAction(EditBtn_OnClick));
		}

		private void EditBtn_OnClick()
		{
			// The handler stays null until a Refresh supplies one, and Clear sets it back to null;
			// while it is null, a click does nothing.
			editHandler?.Invoke();
		}

		//----------------------------------------------------------------

		protected void Refresh(Data data)
		{
			Refresh(data.EditHandler, data.isEditable, data.isEditingNow, data.warningCaption);
			// The Data overload runs the loose-argument overload first, so the background tint is
			// the only thing it adds. The loose-argument overload never touches bg.
			bg.color = data.showSelectionBackground ? ColorsDef.lightBlueInfo : Color.white;
		}

		protected void Refresh(System.Action editHandler, bool isEditable, bool isEditingNow, string warningCaption = null)
		{
			this.editHandler = editHandler;
			editBtnHolder.gameObject.SetActive(isEditable);
			editBtn.SetState(isEditingNow);
			// The warning icon shows only for a non-empty caption; a null or empty caption hides
			// it.
			warningHolder.SetActive(!string.IsNullOrEmpty(warningCaption));
			warningTooltip.SetText(warningCaption);
		}

		//----------------------------------------------------------------

		#region IChangeVisible implementation
		void IChangeVisible.SetVisible(bool visible)
		{
			holder.SetActive(visible);
		}

		#endregion
		//----------------------------------------------------------------

		#region IClearable implementation
		void IClearable.Clear()
		{
			editHandler = null;
			editBtnHolder.gameObject.SetActive(false);
			editBtn.SetState(false);
			warningHolder.SetActive(false);
			warningTooltip.SetText(null);
		}

		#endregion
	}
}
