/*
 * A markup mode that only captures the current screen: Activate reads a screenshot, scales it down
 * if it is too large, and hands it to OnFinish subscribers, while every markup capability reports
 * unavailable. All Override* queries and the boolean gesture callbacks return true, which reports
 * each click and gesture as handled. Close hides the optional bubble and stops any further
 * results.
 */
using System;
using UnityEngine;
using aux;
using issue;
using markup;
using markup.create;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class TakingShotAt3D : IMarkupMode, IGestureHandler
{
	private bool closed;

	private IContext context;

	private BubbleWithData bubbleWithData;

	private bool withPin;

	/// <summary>
	/// Undo/redo availability is the shared constant false property, so it never changes while this
	/// mode is open.
	/// </summary>
	public IGetEventedProperty<bool> IsUndoRedoAvaliable
	{
		get
		{
			return TypeHelper.FALSE_PROP;
		}
	}

	public bool IsAttachmentOrPhotoTakeAvaliable
	{
		get
		{
			return false;
		}
	}

	public bool IsPosition3DIssueMode
	{
		get
		{
			return false;
		}
	}

	public bool IsPin2DMode
	{
		get
		{
			return false;
		}
	}

	public bool IsAllowsOtherSheetMarkups
	{
		get
		{
			return false;
		}
	}

	public bool IsAllowsPinChange
	{
		get
		{
			return false;
		}
	}

	public bool IsAllowsHalftone
	{
		get
		{
			return false;
		}
	}

	public event Action<TextureInfo> OnFinish;

	public TakingShotAt3D(IContext context, BubbleWithData bubbleWithData = null)
	{
		this.context = context;
		this.bubbleWithData = bubbleWithData;
		// The bubble passed in is made visible with its animation off for as long as the mode is
		// open; Close hides it again.
		this.context.RefreshCurrentLayer(null);
		if (bubbleWithData != null)
		{
			bubbleWithData.SetVisible(true);
			bubbleWithData.SetAnimationState(false);
		}
	}

	public void Activate()
	{
		// If the mode is closed or has no subscriber, no screenshot is read at all.
		if (!closed && this.OnFinish != null)
		{
			Texture2D texture = ScreenshotMaker.Instance.ReadPixels();
			texture = TextureOperations.Scale2FitIfLargerForIssue(texture);
			// A bubble marks the shot as a 3D-view background; without one, it is tagged as an
			// external 2D map.
			BackgroundType backgroundType = bubbleWithData != null ? BackgroundType.EXTERNAL_3D_VIEW : BackgroundType.EXTERNAL_2D_MAP;
			OnFinish(new TextureInfo(new LocalTexture(texture), backgroundType));
		}
	}

	public void Close()
	{
		if (bubbleWithData != null)
		{
			bubbleWithData.SetVisible(false);
		}
		closed = true;
		// Clearing the subscribers, together with the closed flag, keeps a late Activate from
		// delivering a texture.
		this.OnFinish = null;
	}

	/// <summary>
	/// Never reassigned, so every Override* method returns true.
	/// </summary>
	private bool overrideModesClick = true;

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

	/// <summary>
	/// Also constant true: clicks, presses, hovers, wheel and zoom are all reported as consumed,
	/// while drags are accepted and then ignored.
	/// </summary>
	private bool gesturesConsumed = true;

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

	/// <summary>
	/// History-driven deletions, issue moves, photo-mode changes and per-frame ticks are all
	/// ignored in this mode.
	/// </summary>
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
	/// No markup is ever selected or pasted in this mode; both calls return null.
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
