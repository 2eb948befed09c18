/*
 * Hosts the issue info panel and switches it between a single-marker view and a multi-marker edit
 * view, with guiCurrent tracking whichever is live. Refreshing one view first clears the other,
 * then builds or updates an edit item for the selected markers and hands it to that view. Apply
 * and cancel are enabled only in multiple mode while nothing is being edited and the block area is
 * off. Apply routes through the multiple view, whose applied event resurfaces as
 * OnAppliedMultiEdit. Edit-GUI toggles are republished in single mode and only refresh the buttons
 * in multiple mode.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace info
{
	[RequireComponent(typeof(iGUIElement))]
	public class iGUIMarkerInfo : IssueInfoControllerBase<IControllableInfo>
	{
		[SerializeField] private iGUIElement container;
		[SerializeField] private iGUIMarkerInfoSingle guiSingle;
		[SerializeField] private iGUIMarkerInfoMultiple guiMultiple;
		[SerializeField] private ui.common.Element blockArea;
		[SerializeField] private ui.common.Element applyButton;
		[SerializeField] private ui.common.Element cancelButton;

		public event Action OnAppliedMultiEdit;
		public event Action OnCanceledMultiEdit;

		public event Action<bool> OnTogglingSingleEditGUI;

		//----------------------------------------------------------------

		private bool IsCurrentGUIMultiple => !IsCurrentGUISingle;
		private bool IsCurrentGUISingle => guiCurrent == guiSingle;

		//----------------------------------------------------------------

		protected override void Awake()
		{
			base.Awake();

			// Both views receive the same ge, so one view's content must be cleared before the
			// other uses it, as the Refresh methods below do.
			guiSingle.Init(ge);
			guiMultiple.Init(ge);

			blockArea.clickCallback += () => { };
			applyButton.clickCallback += TryApplyMultiEditChanges;
			cancelButton.clickCallback += DispatchMultiEditCanceled;
			guiMultiple.OnApplied += DispatchMultiEditApplied;

			ge.OnToggledEditGUI += Ge_OnToggledEditGUI;

			// The panel starts in single mode, so IsCurrentGUISingle holds until the first
			// RefreshMultipleView.
			guiCurrent = guiSingle;

			if (container == null)
			{
				Debug.LogError("container == null");
			}
		}

		private void Ge_OnToggledEditGUI(bool isEditMode)
		{
			if (IsCurrentGUIMultiple)
			{
				HandleTogglingEditGUI(isEditMode);
			}
			else
			{
				HandleSingleToggledEditGUI(isEditMode);
			}
		}

		private void HandleSingleToggledEditGUI(bool editVisible)
		{
			OnTogglingSingleEditGUI?.Invoke(editVisible);
		}

		private void HandleTogglingEditGUI(bool editVisible)
		{
			RefreshApplyCancelMultieditButtons();
		}

		//----------------------------------------------------------------

		public void ForceCloseAnyEditPanel()
		{
			guiCurrent.ForceCloseAnyEditPanel();
		}

		//----------------------------------------------------------------

		private void RefreshApplyCancelMultieditButtons()
		{
			if (IsCurrentGUISingle)
			{
				applyButton.setEnabled(false);
				cancelButton.setEnabled(false);
			}
			else
			{
				// Both buttons share one condition; for example, an ongoing edit or an enabled
				// block area disables both.
				applyButton.setEnabled(!ge.IsEditing() && !blockArea.enabled);
				cancelButton.setEnabled(!ge.IsEditing() && !blockArea.enabled);
			}
		}

		//----------------------------------------------------------------

		public void ToggleBlock(bool blocked)
		{
			blockArea.setEnabled(blocked);
			RefreshApplyCancelMultieditButtons();
			container.refreshRect();
		}

		//----------------------------------------------------------------

		public void RefreshSingleView(MarkerComponent markerComp, ClashPair? clashId)
		{
			// Leaving multiple mode drops the multi-edit item and its subscription before the
			// single view takes over the shared elements.
			if (IsCurrentGUIMultiple)
			{
				guiMultiple.Clear();
			}

			guiCurrent = guiSingle;
			if (markerComp == null)
			{
				Clear();
			}
			else
			{
				// A fresh single item is built on every call. The single view compares its Id and
				// clash with the previous item to decide whether open edit panels close.
				var infoItem = new IssueSingleEditItem(markerComp, clashId, null);
				currentInfoItem = infoItem;
				guiSingle.Refresh(infoItem);
			}

			RefreshApplyCancelMultieditButtons();
		}

		public void RefreshMultipleView(List<MarkerComponent> markerComps)
		{
			if (IsCurrentGUISingle)
			{
				guiSingle.Clear();
			}

			guiCurrent = guiMultiple;

			if (markerComps == null)
			{
				Clear();
			}
			else
			{
				IssuesMultiEditItem infoItem;
				// An existing multi item is kept and given the new marker list, so a selection
				// change within multiple mode updates it rather than replacing it. Coming from
				// single mode, a new item is created instead.
				if(currentInfoItem != null && currentInfoItem is IssuesMultiEditItem)
				{
					infoItem = currentInfoItem as IssuesMultiEditItem;
					infoItem.RefreshIssueList(markerComps);
				}
				else
				{
					infoItem = new IssuesMultiEditItem(markerComps);
					currentInfoItem = infoItem;
				}
				
				guiMultiple.Refresh(infoItem);
			}

			RefreshApplyCancelMultieditButtons();
		}

		//----------------------------------------------------------------

		private void TryApplyMultiEditChanges()
		{
			if (IsCurrentGUIMultiple)
			{
				// Apply is ignored in single mode. OnAppliedMultiEdit fires only later, when the
				// multi item raises its own applied event.
				guiMultiple.Apply();
			}
		}

		private void DispatchMultiEditApplied()
		{
			OnAppliedMultiEdit?.Invoke();
		}

		private void DispatchMultiEditCanceled()
		{
			OnCanceledMultiEdit?.Invoke();
		}
	}
}
