/*
 * Mode held while a webcam photo is taken. The constructor calls RefreshCurrentLayer with null and
 * disables the other toolbar items, and Close enables them again. Subscribe only calls
 * Unsubscribe, which has an empty body, so no button handlers are attached. Every gesture handler
 * and every Override method returns true, and undo/redo is reported as unavailable.
 */
using aux;
using issue;
using UnityEngine;

namespace markup.create
{
	public class TakeWebCamPhotoMode : IMarkupMode, IGestureHandler
	{
		iGUI.iGUIContainer otherItemsConteiner;
		public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.FALSE_PROP;
		public bool IsAttachmentOrPhotoTakeAvaliable => false;
		public bool IsPosition3DIssueMode => false;
		public bool IsPin2DMode => false;
		public bool IsAllowsOtherSheetMarkups => false;
		public bool IsAllowsPinChange => false;
		public bool IsAllowsHalftone => false;

		/// <summary>
		/// Must be paired with Close, because Close is the only place that enables the other items
		/// again.
		/// </summary>
		public TakeWebCamPhotoMode(IContext context, iGUI.iGUIContainer otherItemsConteiner)
		{
			this.otherItemsConteiner = otherItemsConteiner;
			Subscribe();
			context.RefreshCurrentLayer(null);
			otherItemsConteiner.setEnabled(false);
		}

		public void Activate()
		{
		}

		public void Close()
		{
			otherItemsConteiner.setEnabled(true);
			Unsubscribe();
		}

		private void Subscribe()
		{
			// Unsubscribe has an empty body, so this attaches nothing.
			Unsubscribe();
		}
		private void Unsubscribe()
		{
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
		/// Always true and returned by every Override method below.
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
		/// This mode has no selected markup, and pasting gives null.
		/// </summary>
		public IEditableMarkup GetSelectedMarkup()
		{
			return null;
		}

		public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
		{
			return null;
		}

		/// <summary>
		/// Returns false for every progress-screen state change.
		/// </summary>
		public bool IgnoresProgressScreenStateChange()
		{
			return false;
		}
	}
}
