/*
 * Common header for each clash test panel field: a holder whose active state is the field's
 * visibility, an expand toggle, an edit button with four visual states, and a warning icon with a
 * tooltip. Awake turns button clicks into plain events, and Update raises OnTick every frame while
 * the object is active. The wrapping views forward their own event accessors to these events.
 */
using System;
using ui6;
using info;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	/// <summary>Base editable info component for clash test panel section fields</summary>
	public class ClashTestFieldEditableInfo : MonoBehaviour, IRefreshableBy<ClashTestFieldEditableInfo.RefreshData> {
		public event Action OnExpandClick;
		
		public event Action OnEditClick;

		public event Action OnTick;

		public RectTransform EditBtnTransform => editBtn.GetComponent<RectTransform>();


		[SerializeField] private GameObject holder = null;

		[SerializeField] private ToggleButton6 expandBtn = null;
		
		[SerializeField] private MultiStateButton6 editBtn = null;
		
		[SerializeField] private GameObject warningHolder = null;
		[SerializeField] private StaticTooltip warningTooltip = null;

		
		public bool Visible {
			get => holder.activeSelf;
			set => holder.SetActive(value);
		}


		private void Awake() {
			expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
			editBtn.OnClick.AddListener(EditBtn_OnClick);
		}

		
		private void Update() {
			OnTick?.Invoke();
		}


		public void Refresh(RefreshData refreshData) {
			expandBtn.SetState(refreshData.isExpanded);

			// The state is built from two flags: view-only adds 2 and an open edit view adds 1, so
			// values run from 0 to 3, and a view-only field with its edit view open gives 3.
			int editBtnState = 0;

			if (refreshData.isViewOnly) {
				editBtnState += 2;
			}
			if (refreshData.isEditViewOpen) {
				editBtnState++;
			}

			editBtn.SetState(editBtnState);
			editBtn.SetInteractable(!refreshData.isEditBlocked);
			
			// The warning icon shows only for a non-empty caption, but the tooltip text is set
			// either way.
			warningHolder.SetActive(!string.IsNullOrEmpty(refreshData.warningCaption));
			warningTooltip.SetText(refreshData.warningCaption);
		}


		private void EditBtn_OnClick() {
			OnEditClick?.Invoke();
		}

		private void ExpandBtn_OnClick() {
			OnExpandClick?.Invoke();
		}

		public struct RefreshData {
			public bool isExpanded;
			public bool isEditBlocked;
			public bool isViewOnly;
			public bool isEditViewOpen;

			public string warningCaption;
		}
	}
}
