/*
 * Captures a screenshot of the markups layer. The constructor makes that layer current and
 * disables the other toolbar items. Activate starts a coroutine on a helper GameObject. The
 * coroutine refreshes the markups rect, waits a few frames, fits the markups, asks ScreenBaker for
 * a GUI screenshot, crops it to the area the markups occupy and hands it to OnFinish. Close sets
 * closed, drops the subscribers and destroys the helper. The coroutine checks the flag after each
 * wait, and the callback checks it too, so a shot that arrives late is destroyed and not
 * delivered.
 */
using aux;
using issue;
using System;
using System.Collections;
using UnityEngine;

namespace markup.create
{
	public class TakingShotAtMarkups : IMarkupMode, IGestureHandler
	{
		GameObject coroutineGameObject;
		IContext context;
		/// <summary>
		/// Set only by Close. Read after each yield and in the bake callback.
		/// </summary>
		bool closed;
		public event Action<Texture2D> OnFinish;

		iGUI.iGUIContainer otherItemsConteiner;
		public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.FALSE_PROP;
		public bool IsAttachmentOrPhotoTakeAvaliable => false;
		public bool IsPosition3DIssueMode => false;
		public bool IsPin2DMode => false;
		public bool IsAllowsOtherSheetMarkups => false;
		public bool IsAllowsPinChange => false;
		public bool IsAllowsHalftone => false;

		public TakingShotAtMarkups(IContext context, iGUI.iGUIContainer otherItemsConteiner)
		{
			this.context = context;
			this.otherItemsConteiner = otherItemsConteiner;
			context.RefreshCurrentLayer(context.markupsLayer);
			otherItemsConteiner.setEnabled(false);
		}

		public void Activate()
		{
			// A coroutine needs a MonoBehaviour to run on. Destroying this GameObject in Close
			// also stops the coroutine.
			coroutineGameObject = new GameObject("ScreenShot coroutineHolder");
			coroutineGameObject.AddComponent<DummyCoroutineHolder>().StartCoroutine(CreateScreenshotAndFinish());
		}

		IEnumerator CreateScreenshotAndFinish()
		{
			if (context.currentLayer != null)
			{
				context.currentLayer.RefreshMarkupsRect();
			}
			//for delayed rect refresh
			yield return null;
			if (closed)
			{
				yield break;
			}
			// Stays null when there is no current layer or when FitMarkupsOnFinish returns null.
			// In either case the screenshot is delivered uncropped.
			Vector2? areaOccupied = null;
			if (context.currentLayer != null)
			{
				areaOccupied = context.currentLayer.FitMarkupsOnFinish();
			}
			// An extra frame only after a fit. Two more frames always follow, so capture starts 3
			// or 4 frames after the coroutine begins.
			if (areaOccupied != null)
			{
				yield return null;
			}
			yield return null;
			yield return null;
			if (closed)
			{
				yield break;
			}
			Action<Texture2D> bakeGuiCallback = delegate (Texture2D screenshot) {
				// Crops only when both dimensions are positive, and clamps them to the screenshot
				// size.
				if (screenshot != null && areaOccupied != null && areaOccupied.Value.x > 0 && areaOccupied.Value.y > 0)
				{
					var width = Mathf.Min(screenshot.width, (int)areaOccupied.Value.x);
					var height = Mathf.Min(screenshot.height, (int)areaOccupied.Value.y);
					Debug.Log("Create issue: screenshot " + width + "x" + height);
					// GetPixels counts rows from the bottom, so starting at height minus the crop
					// height takes the top-left region. For a 1920x1080 shot and an area of (800,
					// 600), it reads x 0–799 and rows 480–1079.
					var t = TextureHelper.CreateFromPixels(
						screenshot.GetPixels(0, screenshot.height - height, width, height)
						, "issue onScreenshot", width, height);
					// The full shot is freed once its pixels have been copied, and from here on
					// screenshot refers to the crop.
					TextureHelper.DestroyTexture(screenshot);
					screenshot = t;
				}
				// If the mode was closed while the shot was being baked, nobody will receive the
				// texture, so it is destroyed here. Otherwise the OnFinish subscriber receives the
				// texture.
				if (!closed)
				{
					OnFinish?.Invoke(screenshot);
				}
				else
				{
					TextureHelper.DestroyTexture(screenshot);
				}
			};

			Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(false, bakeGuiCallback);
		}

		public void Close()
		{
			closed = true;
			// Clearing the event means nothing subscribed earlier is called after Close.
			OnFinish = null;
			otherItemsConteiner.setEnabled(true);
			if (coroutineGameObject != null)
			{
				UnityEngine.Object.Destroy(coroutineGameObject);
				coroutineGameObject = null;
			}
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
		public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
		{
		}

		public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? issuePosition3D)
		{
		}

		public void Tick()
		{
		}

		public void HandlePhotoMode(bool v)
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

		public bool IgnoresProgressScreenStateChange()
		{
			return false;
		}
	}
}
