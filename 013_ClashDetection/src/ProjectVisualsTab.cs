/*
 * Drives a settings tab for project visuals by binding two toggles, a watermark picker and a
 * point-size slider and text field to an IVisualTabModel. User edits are written straight into the
 * model, and Refresh redraws every control from the model. A model is attached through Initialize
 * when the tab is visible or a project loads, and it is reverted and detached when the tab
 * disappears. The model's change event triggers a refresh and clears any shown message. While the
 * slider is pressed, its group moves under a separate holder and the state becomes Transparent,
 * which fades the other holder.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ui5;
using ui6;
using aux;
using project.settings;
using DorviLin;
using @async;
using ralveto;
using vim;

public class ProjectVisualsTab : TabScreen
{
	public static ProjectVisualsTab Instance => Singleton<ProjectVisualsTab>.Instance;
	#region -------------  Inspector  --------------------------
	[Header("Common")]
	[SerializeField] private RectTransform messageGroup;
	[SerializeField] private Text messageText;
	[SerializeField] private Button applyChangesBtton;

	[Header("Graphics preferences")]
	[SerializeField] private ToggleButton6 forciblyDisableRealtimeShaddowsToggle;
	[SerializeField] private ToggleButton6 forciblyEnabledDoubleSidedMaterialsToggle;

	[Header("Watermark")]
	[SerializeField] private WatermarkThumbnail watermarkController;

	[Header("Point Cloud")]
	[SerializeField] private ZSlider pointSizeSlider;
	[SerializeField] private InputField pointSizeInputElement;
	[Space]
	[SerializeField] private RectTransform pointSizeGroup;

	[Header("Helpers")]
	[SerializeField] private CanvasGroup transparentObjectsHolder;
	[SerializeField] private Transform opaqueObjectsHolder;
	#endregion

	#region -------------  Fields 'n' props  -------------------
	public event Action OnVisualStateWasChanged;
	public enum VisualStateEnum { None = -1, Opaque = 0, Transparent = 1 }
	/// <summary>
	/// Starts at None so that the first assignment of Opaque or Transparent counts as a change and
	/// fires the refresh and the event.
	/// </summary>
	private VisualStateEnum _visualState = VisualStateEnum.None;
	/// <summary>
	/// Parent that the current OpaqueObject had before it was moved, so it can be put back there.
	/// </summary>
	private Transform _originalParent;

	public VisualStateEnum VisualState
	{
		get => _visualState;
		private set
		{
			if (_visualState == value)
				return;

			_visualState = value;

			FireReqestToRefresh();
			OnVisualStateWasChanged?.Invoke();
		}
	}

	private RectTransform _opaqueObject;
	private RectTransform OpaqueObject
	{
		get => _opaqueObject;
		// Returns the previous object to its saved parent before taking the new one, and both
		// moves keep world position. A non-null object switches the state to Transparent, and null
		// switches it to Opaque.
		set
		{
			if (_opaqueObject == value)
				return;

			if (_opaqueObject != null)
				_opaqueObject.SetParent(_originalParent, true);

			_opaqueObject = value;
			_originalParent = _opaqueObject == null ? null : _opaqueObject.parent;

			if (_opaqueObject != null)
				_opaqueObject.SetParent(opaqueObjectsHolder, true);

			VisualState = _opaqueObject != null ? VisualStateEnum.Transparent : VisualStateEnum.Opaque;
		}
	}

	private string _message = string.Empty;
	private string Message
	{
		get => _message;
		set
		{
			if (_message == value)
				return;

			_message = value;
			FireReqestToRefresh();
		}
	}

	/// <summary>
	/// Cleared after its statistic is recorded on apply, and also when the tab disappears.
	/// </summary>
	private bool WasUseSketchModeActivated { get; set; }
	/// <summary>
	/// Consumed by the next apply that gets past the lock check, which records the watermark
	/// statistic once.
	/// </summary>
	private bool WasWatermakAdded { get; set; }

	private IVisualTabModel _model;
	private IVisualTabModel Model
	{
		get => _model;
		// Moves the change-event subscriptions from the old model to the new one, and the screen
		// is interactable only while a model is attached.
		set
		{
			if (_model == value)
				return;

			//---
			if (_model != null)
				UnSubscribe(_model);

			//---
			_model = value;

			//---            
			if (_model != null)
				Subscribe(_model);

			//---
			Screen.IsInteractable = _model != null;
		}
	}
#endregion


	#region --------------  Monobehaviour  ---------------------
	protected override void Awake()
	{
		base.Awake();

		// A loaded project re-runs Initialize, which does nothing while the tab is hidden.
		// Unloading detaches the model without reverting it.
		LoadedProject.OnProjectWasChanged += (from, to) =>
		{
			if (to != null)
			{
				Initialize();
			}
			else
			{
				Model = null;
			}

			FireReqestToRefresh();
		};


		//---
		forciblyDisableRealtimeShaddowsToggle.OnClick.AddListener(() =>
		{
			// Flips the model flag only; the toggle's look is updated later by Refresh from the
			// model.
			Model.AreShadowsForciblyDisabled = !Model.AreShadowsForciblyDisabled;
		});

		forciblyEnabledDoubleSidedMaterialsToggle.OnClick.AddListener(() =>
		{
			Model.AreDoubleSidedMaterialsForsiblyEnabled = !Model.AreDoubleSidedMaterialsForsiblyEnabled;
		});

		watermarkController.OnThumbnailFilePathWasChanged += path =>
		{
			if (Model == null)
				return;

			var oldPath = Model.WatermarkFilePath;
			Model.WatermarkFilePath = path;

			// Overwritten on every pick, so it is true only when the path changed to a non-empty
			// value. Clearing the path or picking the same file sets it to false.
			WasWatermakAdded = oldPath != path && !String.IsNullOrEmpty(path);
		};

		applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);

		//---
		pointSizeSlider.minValue = 0;
		// The slider covers 0 to 1 and is read quadratically, which gives finer steps at small
		// point sizes.
		pointSizeSlider.maxValue = 1;

		pointSizeSlider.onValueChanged.AddListener(value =>
		{
			if (Model == null)
				return;
			// For example, slider 0.5 squares to 0.25, and 0.25 * 1.99 + 0.01 gives a size of
			// 0.5075.
			Model.CloudPointSize = normilized2range(fromQuadraticSlider(value), 0.01f, 2f);
		});


		pointSizeInputElement.onEndEdit.AddListener(str =>
		{
			// Parsed with the invariant culture, so a dot is the decimal separator. Unparsable
			// text leaves the model unchanged, and the refresh rewrites the field from the model.
			if (Single.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
				Model.CloudPointSize = value;

			FireReqestToRefresh();
		});

		// Pressing the slider makes its group the opaque object, and releasing it restores the
		// Opaque state.
		pointSizeSlider.onPointerDownWasOccurred += eventData =>
		{
			OpaqueObject = pointSizeGroup;
		};

		pointSizeSlider.onPointerUpWasOccurred += eventData =>
		{
			OpaqueObject = null;
		};


		watermarkController.Initialize();
	}

	/// <summary>
	/// Inverse of fromQuadraticSlider, so a normalized 0.25 maps back to slider position 0.5.
	/// </summary>
	private float toQuadraticSlider(float value) {
		try {
			return Mathf.Sqrt(value);
		}
		catch (System.Exception ex) {
			Debug.LogError(ex);

			return 0.0f;
		}
	}

	private float fromQuadraticSlider(float value) {
		return value * value;
	}

	private void HandlerOnApplyChangesClick()
	{
		if (Model == null)
			return;

		// Returning here keeps the statistic flags set, so they are still recorded on a later
		// apply.
		if (ViewerMaster.Instance.IsLockHostDB)
		{
			Trace.Warning(UserText.ErrorProjectIsLocked);
			return;
		}

		//---
		if (WasUseSketchModeActivated)
		{
			Statistics.AddStat(StatActionType.UseSketchMode);
			WasUseSketchModeActivated = false;
		}

		if (WasWatermakAdded)
		{
			Statistics.AddStat(StatActionType.UseWatermark);
			WasWatermakAdded = false;
		}

		//---
		var process = Model.ApplyChanges();

		// A null result is reported at once as applied, and a non-null process is passed to
		// ApplyChangesProcess.
		if (process == null)
			Trace.Warning(UserText.ChangesApplied);
		else
			ApplyChangesProcess(process);
	}

	/// <summary>
	/// Without a model, the controls show defaults: false toggles, an empty watermark path and a
	/// point size of 0.01. The transparent holder stays at full alpha when the state is Opaque or
	/// Scene.vimRoot is unset, and drops to zero otherwise.
	/// </summary>
	protected override void Refresh()
	{
		Screen.IsInteractable = Model != null;

		//---
		transparentObjectsHolder.alpha = VisualState == VisualStateEnum.Opaque
			|| !Scene.vimRoot ? 1f : 0f;

		//---
		forciblyDisableRealtimeShaddowsToggle.SetState(Model?.AreShadowsForciblyDisabled ?? false);
		forciblyEnabledDoubleSidedMaterialsToggle.SetState(Model?.AreDoubleSidedMaterialsForsiblyEnabled ?? false);

		//---
		var newPath = Model != null ? Model.WatermarkFilePath : String.Empty;

		// An unchanged path asks the controller to refresh, and a different path is assigned to
		// it.
		if (watermarkController.ThumbnailFilePath == newPath)
			watermarkController.Refresh();
		else
			watermarkController.ThumbnailFilePath = newPath;

		//---
		var pointSize = Model != null ? Model.CloudPointSize : 0.01f;
		// Clamped to 0 to 1, so a size of 0.5075 gives 0.25 and a slider value of 0.5, and a size
		// of 2 gives 1.
		var normalizedSize = Normalize(pointSize, 0.01f, 2f);

		pointSizeSlider.value = toQuadraticSlider(normalizedSize);
		// Two decimals in the invariant culture, matching the parser in the text field handler.
		pointSizeInputElement.text = String.Format(CultureInfo.InvariantCulture, "{0:F2}", pointSize);

		//---
		var isMessageEnabled = !String.IsNullOrEmpty(Message);
		messageGroup.gameObject.SetActive(isMessageEnabled);
		messageText.text = isMessageEnabled ? Message : String.Empty;

		applyChangesBtton.interactable = Model?.IsChanged ?? false;
	}
	#endregion


	/// <summary>
	/// After Initialize, interaction is forced off until a later Refresh sets it from the model.
	/// Editor-setting changes reapply the watermark to the scene while the tab is shown.
	/// </summary>
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		//---
		messageText.text = String.Empty;

		//---
		Initialize();

		//---
		Screen.IsInteractable = false;

		//---
		OpaqueObject = null;
		VisualState = VisualStateEnum.Opaque;

		//---
		ProjectManager.Instance.Prj4_ChangedEditorSettings += ApplyWatermark;
	}

    private void ApplyWatermark()
    {
        SceneBuilder.Instance?.ApplyWatermark(LoadedProject.Instance);
    }

    public override void ViewDidAppear()
	{
		base.ViewDidAppear();

		//---
		FireReqestToRefresh();
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();

		// Removes the handler added in ViewWillAppear so the watermark is not reapplied while the
		// tab is hidden.
		ProjectManager.Instance.Prj4_ChangedEditorSettings -= ApplyWatermark;
	}

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();

		// Unapplied edits are discarded by Revert before the model is detached, and the flags are
		// reset so they do not carry into the next visit.
		if (Model != null)
		{
			Model.Revert();
			Model = null;
		}

		WasWatermakAdded = false;
		WasUseSketchModeActivated = false;

		//---
		OpaqueObject = null;
		VisualState = VisualStateEnum.Opaque;
	}


	/// <summary>
	/// The message appears in the tab's message area, the title is not shown, and the next model
	/// change clears the message.
	/// </summary>
	protected override void ReceiveWarning(string message, string title)
	{
		Message = message;
	}
	protected override void ReceiveError(string message, string title)
	{
		Message = message;
	}
	private void ClearTrace()
	{
		Message = String.Empty;
	}


	#region --------------  Routine  ---------------------------
	private void Subscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged += FireReqestToRefresh;
		model.OnModelWasChanged += ClearTrace;
	}

	private void UnSubscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged -= FireReqestToRefresh;
		model.OnModelWasChanged -= ClearTrace;
	}

	/// <summary>
	/// With no model, it assigns the shared instance, whose setter subscribes to it. With a model
	/// already attached, it subscribes that model directly.
	/// </summary>
	private void Initialize()
	{
		if (!IsVisible)
			return;

		//---
	    if (Model == null)
	    {
	        Model = VisualTabModelImpl.Instance;
	        return;
	    }

        Subscribe(Model);
	}
	#endregion


	#region --------------  Helpers  ---------------------------
	/// <summary>
	/// Maps value onto 0 to 1 relative to min and max, clamping values outside that range.
	/// </summary>
	private static float Normalize(float value, float min, float max)
	{
		return Mathf.Clamp01((value - min) / (max - min));
	}

	/// <summary>
	/// Inverse of Normalize, without clamping.
	/// </summary>
	private static float normilized2range(float normalizedValue, float min, float max)
	{
		return normalizedValue * (max - min) + min;
	}
	#endregion
}
