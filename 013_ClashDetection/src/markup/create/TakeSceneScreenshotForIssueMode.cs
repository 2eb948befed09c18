/*
 * Modal mode for taking an issue screenshot of the scene. While the panel is open it disables the
 * other toolbar items and wires the cancel, take and pin-visibility buttons. The visibility toggle
 * flips pinVisible, updates the toggle state and shows or hides the optional bubble. Take raises
 * OnTake with the current toggle value, and Cancel raises OnCancel. The owner must call Close to
 * hide the panel, re-enable the other items and remove the handlers. Every gesture returns true,
 * and so does every Override method.
 */
using aux;
using issue;
using System;
using UnityEngine;

namespace markup.create
{
	public class TakeSceneScreenshotForIssueMode : IMarkupMode, IGestureHandler
	{
		public event Action<bool> OnTake;
		public event Action OnCancel;
		TakeSceneScreenshotForIssue ui;
		BubbleWithData bubbleWithData;
		bool pinVisible;
		iGUI.iGUIContainer otherItemsConteiner;
		/// <summary>
		/// Reports undo/redo as available, unlike the webcam and markup-shot modes, which return
		/// FALSE_PROP.
		/// </summary>
		public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.TRUE_PROP;
		public bool IsAttachmentOrPhotoTakeAvaliable => false;
		public bool IsPosition3DIssueMode => false;
		public bool IsPin2DMode => false;
		public bool IsAllowsOtherSheetMarkups => false;
		public bool IsAllowsPinChange => false;
		public bool IsAllowsHalftone => false;

		public TakeSceneScreenshotForIssueMode(IContext context, iGUI.iGUIContainer otherItemsConteiner, TakeSceneScreenshotForIssue ui, bool pinVisible, BubbleWithData bubbleWithData = null)
		{
			this.ui = ui;
			this.bubbleWithData = bubbleWithData;
			this.otherItemsConteiner = otherItemsConteiner;
			this.pinVisible = pinVisible;
			// The pin toggle can be used only when a bubble was passed in, because otherwise there
			// is nothing to show or hide.
			ui.visibleOnScreenshotContainer.setEnabled(bubbleWithData != null);
			Subscribe();
			context.RefreshCurrentLayer(null);
			ui.Visible = true;
			otherItemsConteiner.setEnabled(false);
			RefreshPinVisibility();
		}

		public void Activate()
		{
		}

		private void RefreshPinVisibility()
		{
			// Toggle state 1 means visible and 0 means hidden. The bubble's animation is switched
			// off while this mode controls it.
			ui.visibleOnScreenshot.CurrentState = pinVisible ? 1 : 0;
			if (bubbleWithData != null)
			{
				bubbleWithData.SetVisible(pinVisible);
				bubbleWithData.SetAnimationState(false);
			}
		}

		/// <summary>
		/// Hides the bubble regardless of the toggle state; the next mode shows it again where it
		/// needs it (TakingShotAt3D, for a shot with the pin).
		/// </summary>
		public void Close()
		{
			// Nothing to hide when the mode was built without a bubble.
			if (bubbleWithData != null)
			{
				bubbleWithData.SetVisible(false);
			}
			ui.Visible = false;
			otherItemsConteiner.setEnabled(true);
			Unsubscribe();
		}

		private void Subscribe()
		{
			// Removing the handlers first keeps a repeated Subscribe from attaching them twice.
			// Removing a delegate that is not attached does nothing.
			Unsubscribe();
			ui.cancelButton.clickCallback += CancelButton_clickCallback;
			ui.takeScreenshotButton.clickCallback += TakeScreenshotButton_clickCallback;
			ui.visibleOnScreenshot.clickCallback += HandleVisibleOnScreenshotClick;
		}
		private void Unsubscribe()
		{
			ui.cancelButton.clickCallback -= CancelButton_clickCallback;
			ui.takeScreenshotButton.clickCallback -= TakeScreenshotButton_clickCallback;
			ui.visibleOnScreenshot.clickCallback -= HandleVisibleOnScreenshotClick;
		}

		private void HandleVisibleOnScreenshotClick()
		{
			pinVisible = !pinVisible;
			RefreshPinVisibility();
		}

		private void TakeScreenshotButton_clickCallback()
		{
			// Passes the toggle state along, so the receiver knows whether the pin should appear
			// in the shot.
			OnTake?.Invoke(pinVisible);
		}

		private void CancelButton_clickCallback()
		{
			OnCancel?.Invoke();
		}
		#region gestures
		/// <summary>
		/// Always true and returned by every gesture handler below. Drag and FinishDrag do nothing.
		/// </summary>
		bool gesturesConsumed = true;
		public bool BlockMouseDown(Vector2 mouse)
		{
			return gesturesConsumed;
		}

		public bool Click(Vector2 mouse)
		{
			return gesturesConsumed;
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return gesturesConsumed;
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			return gesturesConsumed;
		}

		public void FinishDrag()
		{
		}

		public bool Hover(Vector2 mouse)
		{
			return gesturesConsumed;
		}

		public bool Press(Vector2 mouse)
		{
			return gesturesConsumed;
		}

		public bool ZoomGesture(Vector2 center, float value)
		{
			return gesturesConsumed;
		}

		public bool Wheel(Vector2 center, float value)
		{
			return gesturesConsumed;
		}
		#endregion
		public void Tick()
		{
		}

		public void HandlePhotoMode(bool v)
		{
		}

		/// <summary>
		/// Always true and returned by every Override method below, whichever button was pressed.
		/// </summary>
		bool overrideModesClick = true;
		public bool OverrideArrowModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideDeafultModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideCancelAllClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideFinishAllClicked()
		{
			return overrideModesClick;
		}

		public bool OverridePinModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info)
		{
			return overrideModesClick;
		}

		public bool OverrideTakeSceneScreenshotClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideTextModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideLineModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideCalloutModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideRectModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverridePenModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverridePolygonModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverridePolylineModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideCropModeClicked()
		{
			return overrideModesClick;
		}

		public bool OverrideEllipseModeClicked()
		{
			return overrideModesClick;
		}

		public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
		{
		}

		public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
		{
		}

		/// <summary>
		/// This mode has no selected markup, and pasting creates none.
		/// </summary>
		public IEditableMarkup GetSelectedMarkup()
		{
			return null;
		}

		public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
		{
			return null;
		}

		public bool IgnoresProgressScreenStateChange()
		{
			return false;
		}
	}
}
