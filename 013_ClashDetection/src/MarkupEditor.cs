/*
 * Runs one markup-editing session for an issue. Open reads the OpenData, sets up the sheet and
 * image layers, the positioning rules and the title and buttons, then moves through interaction
 * modes with ChangeCurrentMode. Every gesture, tick and hotkey goes to the one current mode.
 * Boolean EventedProperty values are combined into AllTrueProps and AnyTrueProps, so buttons
 * enable and disable themselves as the mode and the history change. A session ends through
 * CloseWithAction, which tears the session down and then calls the finish or cancel handler;
 * MarkupsHistory calls back into the Undo_ and Redo_ methods to replay changes on shapes found by
 * layer and index.
 */
using aux;
using iGUI;
using input2;
using input2.tools;
using markup;
using markup.create;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using vim;
using static SceneBuilder;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Menu.Scripts.Gyroscope;

/// <summary>
/// One object plays several roles. It is an entry in the gesture handler list, an input blocker
/// registered with Input2, a position receiver for the current sheet view, and the handler that
/// MarkupsHistory calls to apply undo and redo.
/// </summary>
public class MarkupEditor : ISheetPositionReciever, IGestureHandler, IHistoryUndoRedoHandler, IToggleConsumer
{
	public static MarkupEditor Instance => LSingleton<MarkupEditor>.Instance;
	/// <summary>
	/// The only mode that receives gestures, ticks and overridable button clicks. It is replaced
	/// only through ChangeCurrentMode, which closes the old mode first. It is never null after the
	/// constructor, because the constructor starts in MinimizedMode.
	/// </summary>
	private IMarkupMode currentMode;

	private GUICreateIssueMarkup context;

	/// <summary>
	/// Re-entry guard for ChangeCurrentMode. A nested call only logs an error and still goes ahead.
	/// The flag is cleared before Activate, so a mode may switch modes from Activate without
	/// triggering the error.
	/// </summary>
	bool IsChangingState;

	/// <summary>
	/// Reset by Open and set the first time a scene loader mode succeeds in this session. This
	/// means the issue's saved view is applied at most once per session.
	/// </summary>
	bool isSceneOpened;

	/// <summary>
	/// True when 3D positioning took its pin-visibility default from settings, which happens for a
	/// new issue with no image layer. EnterFinishAllMode then writes the user's final choice back
	/// to that setting.
	/// </summary>
	bool usedSettingOf_PinVisibilityOn3DScreenshot;

	/// <summary>
	/// Makes sure the forced screenshot below is taken only once, at the first positioning result
	/// of a session.
	/// </summary>
	bool forceChangeScreenshotFirstTime_FlagUsed;

	/// <summary>
	/// Set when the scene opened for an existing issue without reapplying the issue's view. In that
	/// case the first positioning result always takes a fresh screenshot, even if the pin did not
	/// move.
	/// </summary>
	bool forceChangeScreenshotFirstTime;

	/// <summary>
	/// Reads through to the context, so it only holds meaningful data after Open has stored the
	/// request.
	/// </summary>
	OpenData openData => context.openData;

	/// <summary>
	/// Changes go to HandleVisibilityChanged. Update, AddPhoto and input consumption all depend on
	/// this value.
	/// </summary>
	public EventedProperty<bool> IsVisible;

	/// <summary>
	/// True only for sessions opened in creation mode. It is one of the inputs that gate pin
	/// changes.
	/// </summary>
	EventedProperty<bool> IsCreationProp;

	EventedProperty<bool> ModeAllowsStampChange;

	EventedProperty<bool> HasUndoStack;

	EventedProperty<bool> HasRedoStack;

	/// <summary>
	/// Mirrors the current mode's IsUndoRedoAvaliable. The handler is moved to each new mode in
	/// ChangeCurrentMode. Besides undo and redo, it also gates pin changes.
	/// </summary>
	EventedProperty<bool> CurrentModeAllowsUndoRedo;

	EventedProperty<bool> CurrentModeAllowsOtherSheetMarkups;

	EventedProperty<bool> CurrentModeAllowsHalftone;



	/// <summary>
	/// True only when the mode allows undo and the history has entries. It drives the undo button,
	/// and Undo checks it again before acting.
	/// </summary>
	AllTrueProps CanUndoFlags;

	AllTrueProps CanRedoFlags;

	/// <summary>
	/// Copied from each mode on every mode change. It separates "shown" from "clickable" for the
	/// photo and attach buttons.
	/// </summary>
	EventedProperty<bool> IsAttachmentOrPhotoTakeAvaliable;
	/// <summary>
	/// Set once per session inside Open's modeChanger. The photo button and the attach button both
	/// need it before they appear.
	/// </summary>
	EventedProperty<bool> CanChangeImageLayer;

	/// <summary>
	/// Photo button is shown when a camera exists and the image layer may change. It becomes
	/// clickable only if the current mode also allows it, as PhotoInteractableFlags shows.
	/// </summary>
	AllTrueProps PhotoEnabledFlags;

	AllTrueProps PhotoInteractableFlags;

	/// <summary>
	/// The attach button only exists on platforms that are neither Android nor iOS, and only when
	/// the image layer may change.
	/// </summary>
	AllTrueProps AttachEnabledFlags;

	AllTrueProps AttachInteractableFlags;

	/// <summary>
	/// Other sheet markups show only while the current layer is the sheet and the mode allows them.
	/// Halftone follows the same rule with its own mode flag.
	/// </summary>
	AllTrueProps OtherMarkupsVisibleFlags;

	public AllTrueProps Halftone2dVisibleFlags;

	/// <summary>
	/// Pin type can change only in a creation session whose current mode allows undo and redo. It
	/// controls the stamp icons and is checked again in HandleChangePinClicked and ChangePin.
	/// </summary>
	AllTrueProps changePinAvaliableFlags;

	/// <summary>
	/// The bottom toolbar shows if either the other-markups control or the halftone control is
	/// visible.
	/// </summary>
	AnyTrueProps BottomToolbarVisibleFlags;

	/// <summary>
	/// Tablet-only 50 MB reserve held for the length of a session. It is set through
	/// SaveCreationMemory and released in DisposeCreationMemory when the session closes.
	/// </summary>
	public SceneBuilder.MemReserve creationMemoryReserve;

	/// <summary>
	/// Hotkey and input consumers, built in InitHotkeys. IConsumer calls on this editor forward to
	/// it.
	/// </summary>
	ConsumersQueueAll queue;

	public event Action OnVisibilityChanged;

	public bool Visible => IsVisible.Value;

	/// <summary>
	/// Wires everything once. Plain properties are created before any AllTrueProps or AnyTrueProps
	/// that reads them, and nested composites come after their parts. context.Init runs first
	/// because the composites read context.CurrentLayerIsSheet.
	/// </summary>
	public MarkupEditor()
	{
		context = Singleton<GUICreateIssueMarkup>.Instance;
		context.Init();

		IsVisible = new EventedProperty<bool>();
		IsCreationProp = new EventedProperty<bool>();
		ModeAllowsStampChange = new EventedProperty<bool>();
		CanChangeImageLayer = new EventedProperty<bool>();
		HasUndoStack = new EventedProperty<bool>();
		HasRedoStack = new EventedProperty<bool>();
		IsAttachmentOrPhotoTakeAvaliable = new EventedProperty<bool>();
		CurrentModeAllowsUndoRedo = new EventedProperty<bool>();
		// PhotoInteractableFlags nests PhotoEnabledFlags, so a false camera flag also makes the
		// button non-interactable.
		PhotoEnabledFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { GlobalObservers.HasCamera, CanChangeImageLayer });
		PhotoInteractableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { PhotoEnabledFlags, IsAttachmentOrPhotoTakeAvaliable });
		AttachEnabledFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { new PropertyNot(GlobalObservers.Is_Android), new PropertyNot(GlobalObservers.Is_iOS), CanChangeImageLayer });
		AttachInteractableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { AttachEnabledFlags, IsAttachmentOrPhotoTakeAvaliable });
		CanUndoFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { CurrentModeAllowsUndoRedo, HasUndoStack });
		CanRedoFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { CurrentModeAllowsUndoRedo, HasRedoStack });
		changePinAvaliableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { IsCreationProp, CurrentModeAllowsUndoRedo });
		CurrentModeAllowsOtherSheetMarkups = new EventedProperty<bool>();
		CurrentModeAllowsHalftone = new EventedProperty<bool>();
		OtherMarkupsVisibleFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { context.CurrentLayerIsSheet, CurrentModeAllowsOtherSheetMarkups });
		Halftone2dVisibleFlags = new AllTrueProps(new IGetEventedProperty<bool>[] { context.CurrentLayerIsSheet, CurrentModeAllowsHalftone });
		BottomToolbarVisibleFlags = new AnyTrueProps(new IGetEventedProperty<bool>[] { OtherMarkupsVisibleFlags, Halftone2dVisibleFlags });

		// The history gets this editor as its undo/redo handler, so history.Undo and history.Redo
		// call back into the Undo_ and Redo_ methods of this class.
		context.history = new MarkupsHistory(this);
		context.history.UndoRedoStackChanged += new Action(History_UndoRedoStackChanged);


		IsVisible.OnChanged += new Action<bool>(HandleVisibilityChanged);
		// SetHandlerAndRefresh applies the current value at once, so the undo button starts in the
		// right state before any change event fires.
		CanUndoFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.undoBtn.Interactable = val;
			context.CheckToShowUndoNotification();
		});

		CanRedoFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.redoBtn.Interactable = val;
		});
		PhotoEnabledFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.photoButton.setEnabled(val);
		});
		PhotoInteractableFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.photoButton.Interactable = val;
		});
		AttachEnabledFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.attachButton.setEnabled(val);
		});
		AttachInteractableFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.attachButton.Interactable = val;
		});
		// These three use plain OnChanged, so they do not apply at construction.
		// HandleVisibilityChanged pushes their current values each time the editor is shown.
		OtherMarkupsVisibleFlags.OnChanged += new Action<bool>((bool val) =>
		{
			context.ToggleOtherMarkupsVisible(val);
		});
		Halftone2dVisibleFlags.OnChanged += new Action<bool>((bool val) =>
		{
			context.ToggleHalftone2dVisible(val);
		});
		BottomToolbarVisibleFlags.OnChanged += new Action<bool>((bool val) =>
		{
			context.ToggleBottomToolbarVisible(val);
		});
		changePinAvaliableFlags.SetHandlerAndRefresh((bool val) =>
		{
			context.stampIconsContainer.setEnabled(val);
		});



		context.undoBtn.clickCallback += new Action(Undo);
		context.redoBtn.clickCallback += new Action(Redo);
		context.OnUpdate += new Action(Update);
		context.enterTitleContainer.confirmDelete += new Action(HandleCancelClick);
		context.enterTitleContainer.done += new Action(OnTitleDone);
		context.doneEditMode.clickCallback += new Action(HandleDoneEditMode);
		context.cancelEditMode.clickCallback += new Action(HandleCancelClick);
		context.changePinTypeClickArea.clickCallback += new Action(ChangePinType_clickCallback);
		context.photoButton.clickCallback += new Action(HandlePhotoClick);
		context.attachButton.clickCallback += new Action(HandleAttachClick);
		// Gesture handlers are registered in this order. The editor itself forwards each gesture
		// it gets to currentMode.
		List<IGestureHandler> handlers = new List<IGestureHandler>()
		{
			new HoverNoneHandler(),
			new CurrentLayerGestureHandler(context),
			this,
			context.guiBlockers,
			IGUIMessageGestureBlocker.Instance
		};
		// Refresh receives the whole list at once. The gesture system is switched on and off later
		// by HandleVisibilityChanged.
		context.gestureSystem.Refresh(handlers);
		context.takeSceneScreenshotButton.clickCallback += new Action(HandleTakeSceneScreenshotClicked);
		context.toolbar.deafultMode.clickCallback += new Action(HandleDeafultModeClicked);
		context.toolbar.arrow.clickCallback += new Action(HandleArrowModeClicked);
		context.toolbar.setPositionMode.clickCallback += new Action(HandlePinModeClicked);
		context.toolbar.callout.clickCallback += new Action(HandleCalloutModeClicked);
		context.toolbar.pen.clickCallback += new Action(HandlePenModeClicked);
		context.toolbar.text.clickCallback += new Action(HandleTextModeClicked);
		context.toolbar.line.clickCallback += new Action(HandleLineModeClicked);
		context.toolbar.ellipse.clickCallback += new Action(HandleEllipseModeClicked);
		context.toolbar.polygon.clickCallback += new Action(HandlePolygonModeClicked);
		context.toolbar.polyline.clickCallback += new Action(HandlePolylineModeClicked);
		context.toolbar.rectangle.clickCallback += new Action(HandleRectModeClicked);
		context.toolbar.crop.clickCallback += new Action(HandleCropModeClicked);
		// The undo tip is stored under this key, and CheckToShowUndoNotification is called from
		// the undo flag handler above.
		context.undoNotification.Init("undoNotifySaveKey", () => UserText.MarkupUntoTip, true);
		context.halftone2dToggle.clickCallback += new Action(HandleHalftone2dClick);
		// Keeps the halftone toggle visual in step with the setting now and after every change,
		// including changes made by HandleHalftone2dClick.
		Singleton<SettingsService>.Instance.CurrentSettings.Halftone2dMode.SetHandlerAndRefresh(new Action<bool>(HandleHalftoneToggled));
		// Starts in MinimizedMode so currentMode is never null when gestures or ticks arrive
		// before the first Open.
		ChangeCurrentMode(MinimizedMode_Getter);
		InitHotkeys();
	}
	internal bool IgnoresProgressScreenState()
	{
		return currentMode.IgnoresProgressScreenStateChange();
	}
	/// <summary>
	/// Only updates the toggle's look. The halftone visibility itself is driven by
	/// Halftone2dVisibleFlags.
	/// </summary>
	void HandleHalftoneToggled(bool isToggled)
	{
		if (isToggled)
			context.halftone2dToggle.On();
		else
			context.halftone2dToggle.Off();
	}

	/// <summary>
	/// Flips the stored setting. The toggle's look follows through the subscription set in the
	/// constructor, and a statistic is recorded only when halftone is switched on.
	/// </summary>
	void HandleHalftone2dClick()
	{
		var settings = Singleton<SettingsService>.Instance.CurrentSettings;
		settings.Halftone2dMode.Value = !settings.Halftone2dMode.Value;
		if (settings.Halftone2dMode.Value)
			Statistics.AddStat(StatActionType.TURN_ON_HALFTONE);
	}
	/// <summary>
	/// Input consumption is active only while the editor is visible.
	/// </summary>
	bool IToggleConsumer.IsActive => Visible;

	/// <summary>
	/// The queue handles the input first. All data is then consumed regardless of what the queue
	/// used, so the editor takes all input while it is active.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
		queue?.Consume(inputData);
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		queue.Fill(log);
	}

	/// <summary>
	/// Consumers are registered in this order: text editing, stamp selection, undo tip, inspectors,
	/// common hotkeys, title. The editor then registers itself as an Input2 blocker, with IsActive
	/// following Visible.
	/// </summary>
	private void InitHotkeys()
	{
		queue = new ConsumersQueueAll("Markup Editor", true);
		queue.Register(context.guiEditText);
		queue.Register(context.selectStampUI);
		queue.Register(context.undoNotification);
		queue.Register(new InspectorHotKeys(context));
		queue.Register(new TriggersContainer("Common", GetHotkeys()));
		queue.Register(context.enterTitleContainer);
		LSingleton<Input2>.Instance.RegisterBlocker(this);
	}

	/// <summary>
	/// Triggers made from toolbar buttons reuse those buttons. Copy, paste and draw-order triggers
	/// call methods here directly. V and Space both select default mode. P is pen and Shift+P is
	/// polygon. Ctrl+Shift+Z and Ctrl+Y are both redo. Return presses the done button. Polyline,
	/// crop and set-position have no key here.
	/// </summary>
	private List<TriggerData> GetHotkeys()
	{
		List<TriggerData> res = new List<TriggerData>();
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.deafultMode, new HotKeyConfig[2]
		{
			new HotKeyConfig(KeyCode.V),
			new HotKeyConfig(KeyCode.Space)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.pen, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.P)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.callout, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.Q)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.text, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.T)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.line, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.L)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.arrow, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.A)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.ellipse, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.E)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.polygon, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.P, KeyCode.LeftShift)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.toolbar.rectangle, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.R)
		}));
		res.Add(new TriggerData("Copy Markup", CopyMarkup, new HotKeyConfig(KeyCode.C, KeyCode.LeftControl)));
		res.Add(new TriggerData("Paste Markup", PasteMarkup, new HotKeyConfig(KeyCode.V, KeyCode.LeftControl)));
		res.Add(TriggerData.TryGenerateWithTooltip(context.undoBtn, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl)
		}));
		res.Add(TriggerData.TryGenerateWithTooltip(context.redoBtn, new HotKeyConfig[2]
		{
			new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift),
			new HotKeyConfig(KeyCode.Y, KeyCode.LeftControl)
		}));
		res.Add(new TriggerData("Bring To Front", BringToFront, new HotKeyConfig(KeyCode.UpArrow, KeyCode.LeftControl, KeyCode.LeftShift)));
		res.Add(new TriggerData("Bring Forward", BringForward, new HotKeyConfig(KeyCode.UpArrow, KeyCode.LeftControl)));
		res.Add(new TriggerData("Send Backward", SendBackward, new HotKeyConfig(KeyCode.DownArrow, KeyCode.LeftControl)));
		res.Add(new TriggerData("Send To Back", SendToBack, new HotKeyConfig(KeyCode.DownArrow, KeyCode.LeftControl, KeyCode.LeftShift)));
		res.Add(TriggerData.Generate(context.doneEditMode, new HotKeyConfig[1]
		{
			new HotKeyConfig(KeyCode.Return)
		}));
		return res;
	}
	/// <summary>
	/// Identity conversion that lets ActOnShape call RefreshInspector on the context through
	/// IHasInspectors.
	/// </summary>
	private IHasInspectors AsInspectors(IHasInspectors item)
	{
		return item;
	}
	/// <summary>
	/// Shows or hides the container, gestures and markers as one. On show, it re-applies the three
	/// visibility flags, because their handlers only fire on change. Notifications pause while the
	/// editor is visible. Subscribers to OnVisibilityChanged are told last.
	/// </summary>
	private void HandleVisibilityChanged(bool value)
	{
		context.container.enabled = value;
		Singleton<SuperTopToolbar>.Instance.forceHideOnNewIssue = value;
		Singleton<Markers2>.Instance.ToogleMarkersForIssuePosition(value);
		context.gestureSystem.SetActive(value, true);
		var notification = Singleton<notifications.NotificationViewer>.Instance;
		if (value)
		{
			context.ToggleBottomToolbarVisible(BottomToolbarVisibleFlags.Value);
			context.ToggleHalftone2dVisible(Halftone2dVisibleFlags.Value);
			context.ToggleOtherMarkupsVisible(OtherMarkupsVisibleFlags.Value);
			notification.TogglePauseForMarkups(true);
		}
		else
		{
			notification.TogglePauseForMarkups(false);
		}
		if (this.OnVisibilityChanged != null)
		{
			this.OnVisibilityChanged();
		}
	}
	/// <summary>
	/// Starts a session. It resets the per-session flags, prepares the 3D bubble, stores the issue
	/// position and checks which positioning mode is allowed. It then clears the history, shows the
	/// editor, attaches the sheet layer and sets up the toolbar and title. Last, it switches to a
	/// ChangingImageContext with the supplied texture; when that finishes, modeChanger picks the
	/// first working mode.
	/// </summary>
	public void Open(OpenData openData)
	{
		GlobalObservers.RefreshHasCameraProp();

		this.isSceneOpened = false;
		this.usedSettingOf_PinVisibilityOn3DScreenshot = false;
		this.forceChangeScreenshotFirstTime = false;
		this.forceChangeScreenshotFirstTime_FlagUsed = false;

		context.openData = openData;
		context.undoNotification.HideIfVisible();
		// Creation and edit exclude each other. A third editMode value would leave both false,
		// which hides the title and the edit buttons.
		bool IsCreation = openData.editMode == OpenData.Mode.eCREATION;
		bool IsEdit = openData.editMode == markup.create.OpenData.Mode.eEDIT;
		if (IsEdit)
		{
			context.Refresh3DBubble_ForEditMode(openData.issueWrapper);
		}
		else
		{
			context.Refresh3DBubble();
		}
		context.SetTemplate(null);
		IsCreationProp.Value = IsCreation;
		// Stored with changed false so it counts as the original position.
		// ApplyPositioningResultAndOpenNextMode later stores moved positions with changed true.
		DataWithChange<Vector3>? issuePos = null;
		vim.Marker markerData = null;
		if (openData.issueWrapper != null)
		{
			markerData = openData.issueWrapper.GetData();
			Vector3? pos = MarkersHelper.TryGetIssue3dPos(markerData);
			if (pos != null)
			{
				issuePos = new DataWithChange<Vector3>() { changed = false, data = pos.Value };
			}
		}
		context.Set3DPosition(issuePos);
		// An issue whose marker has clashes is treated as a clash. This blocks 3D positioning
		// and the scene screenshot button.
		bool hasClash = markerData != null && MarkersHelper.HasClashes(markerData);
		context.enabledPositioning = openData.enabledPositioning;
		// A requested positioning mode is dropped when it cannot work. 2D needs a sheet view. 3D
		// needs a loaded project scene and an issue without clashes. Null turns off the
		// set-position tool further down.
		if (context.enabledPositioning != null)
		{
			if (context.enabledPositioning.Value == OpenData.PositionMode.Mode2D)
			{
				if (openData.sheetView == null)
				{
					context.enabledPositioning = null;
				}
			}
			else if (context.enabledPositioning.Value == OpenData.PositionMode.Mode3D)
			{
				if (!LoadedProject.HasScene() || hasClash)
				{
					context.enabledPositioning = null;
				}
			}
		}


		// History from an earlier session is cleared before the editor is shown.
		context.history.Clear();
		GyroscopeController.Instance.IsActivated = false;
		Singleton<notifications.NotificationViewer>.Instance.RemoveAllNotifications();
		IsVisible.Value = true;


		// On tablets, 50 MB is requested for the session. If the callback runs while the editor is
		// hidden, it disposes the reserve it is given. The returned reserve is stored and released
		// at close.
		if (GlobalObservers.Is_Tablet.Value)
		{
			var reserve = MemReserve.RequestMB(50, (ex) =>
			{
				if (!IsVisible.Value)
				{
					if (ex != null)
					{
						ex.Dispose();
					}
				}
			});
			SaveCreationMemory(reserve);
		}

		// The sheet layer needs both the view and the document. Otherwise no sheet layer is set,
		// and any previous one is detached.
		if (openData.sheetView != null && openData.sheetDocument != null)
		{
			SheetLayer sheetLayer = new SheetLayer(openData.sheetView, openData.sheetDocument,
				openData.sheetGestureHandler, openData.sheetZoomHandler, context.markupsOnSheet);
			SetSheetLayer(sheetLayer);
		}
		else
		{
			SetSheetLayer(null);
		}
		context.toolbar.ToggleSetPositionModeEnabled(context.enabledPositioning != null);
		context.toolbar.ToggleCropModeEnabled(openData.cropMode);
		context.otherSheetMarkups.Refresh(openData.issueWrapper, openData.sheetDocument, openData.sheetView);
		context.enterTitleContainer.container.setEnabled(IsCreation);
		context.doneEditMode.setEnabled(IsEdit);
		context.cancelEditMode.setEnabled(IsEdit);
		context.enterTitleContainer.RefreshToCleanState();
		if (openData.title != null)
		{
			context.enterTitleContainer.SetTitle(openData.title);
		}
		// Offset is refreshed from the current toolbar visibility flag, which depends on the layer
		// just set.
		context.RefreshOffset(BottomToolbarVisibleFlags.Value);
		Singleton<FocusManager>.Instance.FocusedControl = null;
		if (IsCreation)
		{
			context.enterTitleContainer.FocusOnTitle();
		}
		// The scene screenshot needs a scene, permission from the caller and an issue without
		// clashes, the same rule used for 3D positioning.
		context.takeSceneScreenshotButton.setEnabled(LoadedProject.HasScene() && openData.allowTakeSceneScreenshot && !hasClash);
		// Runs after the image context finishes. It loads markups into the image and sheet layers,
		// makes sure the regular 2D pin exists, and works out CanChangeImageLayer. For example, a
		// creation session without crop gives true, an edit session without an image layer gives
		// false, and crop always gives false. It then enters positioning if asked, or if there is
		// no markups layer, and otherwise enters default mode.
		Action modeChanger = delegate
		{
			if (context.imageLayer != null)
			{
				AsLayer(context.imageLayer).SetMarkups(openData.textureMarkups);
			}
			if (context.sheetLayer != null)
			{
				var pinVisible = Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin2DVisibleOnCreation;
				var pinSize = Singleton<SettingsService>.Instance.CurrentSettings.RegularIssuePinSize;

				AsLayer(context.sheetLayer).SetMarkups(openData.sheetMarkups);


				context.sheetLayer.CreateRegular2DPinIfNotCreated(pinVisible, pinSize);
			}
			CanChangeImageLayer.Value = (IsCreation || IsEdit && context.imageLayer != null) && !openData.cropMode;
			bool enteredPositioning = false;
			if (openData.enterSetPositionMode)
			{
				enteredPositioning = EnterAllowedPositioningMode();
			}
			if (!enteredPositioning)
			{
				if (context.markupsLayer == null)
				{
					UnityEngine.Debug.LogError("make sure enterSetPositionMode is true when passing no data for markups layer");
					enteredPositioning = EnterAllowedPositioningMode();
				}
			}
			if (!enteredPositioning)
			{
				EnterDefaultMode();
			}
		};
		var imageData = new ChangeImageLayerData(openData.texture);
		imageData.props = openData.textureViewPos;
		ChangeCurrentMode(() => ChangingImageContext_Getter(modeChanger, imageData));
		// In a creation session where regular issues are disabled, a stamp must be chosen. With no
		// stamps the user sees a warning that cancels the session. Otherwise stamp selection
		// opens, and cancelling it ends the session.
		if (IsCreation && GlobalObservers.regularIssuesCreationDisabled.Value)
		{
			var stamps = LSingleton<Stamps>.Instance.GetStamps();
			if (stamps.Count == 0)
			{
				ShowNoStampWarning();
			}
			else
			{
				StartSelectionStampOnOpen();
			}
		}
	}
	/// <summary>
	/// Users who may manage stamps also get a button that opens stamp management. Both variants
	/// cancel the session when dismissed with OK.
	/// </summary>
	private void ShowNoStampWarning()
	{
		if (GlobalObservers.manageStampsInteractableFlags.Value)
		{
			MessageBoxPopup.Instance.ShowMessage(UserText.CreateIssueWithDisabledRegularIssuesAndWithManageStampRights,
				new async.InterruptionViewParams()
				{
					iconType = async.IconTypeEnum.Warning,
					DecisionTitle1 = UserText.ManageStamps,
					DecisionReaction1 = OpenManageStamps,
					DecisionTitle2 = UserText.OK,
					DecisionReaction2 = () => CancelAll()
				});
		}
		else
		{
			MessageBoxPopup.Instance.ShowWarning((value) => CancelAll(), UserText.CreateIssueWithDisabledRegularIssuesAndWithoutManageStampRights);
		}
	}
	private void OpenManageStamps()
	{
		LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET, false);
	}
	/// <summary>
	/// Stops listening to the old sheet view before the layer is replaced, then listens to the new
	/// one. This way OnSheetPositionUpdated only comes from the current view.
	/// </summary>
	public void SetSheetLayer(SheetLayer layer)
	{
		if (context.sheetLayer != null)
		{
			context.sheetLayer.sheetView.PopPositionReciever(this);
		}
		context.SetSheetLayer(layer);
		if (context.sheetLayer != null)
		{
			context.sheetLayer.sheetView.AddPositionReciever(this);
		}
	}
	/// <summary>
	/// Like every Handle*Clicked method, this first lets the current mode take over the click. The
	/// default action runs only if the mode returns false.
	/// </summary>
	private void HandleCancelClick()
	{
		if (!currentMode.OverrideCancelAllClicked())
		{
			CancelAll();
		}
	}
	public void Close()
	{
		CloseWithAction(null);
	}
	/// <summary>
	/// The getter runs only after the old mode is closed and unsubscribed, so the new mode is built
	/// against the state left by Close. The new mode's capability flags are then copied into the
	/// properties, which update the buttons, before the guard is cleared and the mode is activated.
	/// </summary>
	private void ChangeCurrentMode(Func<IMarkupMode> modeGetter)
	{
		if (IsChangingState)
		{
			UnityEngine.Debug.LogError("ChangeCurrentMode recursive");
		}
		IsChangingState = true;
		if (currentMode != null)
		{
			currentMode.Close();
			currentMode.IsUndoRedoAvaliable.OnChanged -= new Action<bool>(IsUndoRedoAvaliable_OnChanged);
		}
		currentMode = modeGetter();
		currentMode.IsUndoRedoAvaliable.OnChanged += new Action<bool>(IsUndoRedoAvaliable_OnChanged);
		ModeAllowsStampChange.Value = currentMode.IsAllowsPinChange;
		IsAttachmentOrPhotoTakeAvaliable.Value = currentMode.IsAttachmentOrPhotoTakeAvaliable;
		CurrentModeAllowsOtherSheetMarkups.Value = currentMode.IsAllowsOtherSheetMarkups;
		CurrentModeAllowsHalftone.Value = currentMode.IsAllowsHalftone;
		// Called directly because the subscription only reports later changes, not the new mode's
		// starting value.
		IsUndoRedoAvaliable_OnChanged(currentMode.IsUndoRedoAvaliable.Value);
		IsChangingState = false;
		currentMode.Activate();
	}
	private void IsUndoRedoAvaliable_OnChanged(bool value)
	{
		CurrentModeAllowsUndoRedo.Value = value;
	}
	/// <summary>
	/// The pin bubble goes into the shot only when requested and a 3D issue position exists.
	/// Otherwise bubbleData stays null.
	/// </summary>
	private IMarkupMode TakingShotAt3D_Getter(bool withPin, Action<global::issue.TextureInfo> onFinish)
	{
		BubbleWithData bubbleData = null;
		if (withPin)
		{
			if (context.issuePosition3D != null)
			{
				bubbleData = new BubbleWithData(context.bubbleHolder, context.issuePosition3D.Value.data);
			}
		}
		TakingShotAt3D imageLayer = new TakingShotAt3D(context, bubbleData);
		imageLayer.OnFinish += onFinish;
		return imageLayer;
	}
	private void HandlePolylineModeClicked()
	{
		if (!currentMode.OverridePolylineModeClicked())
		{
			EnterPolylineMode();
		}
	}
	void EnterPolylineMode()
	{
		ChangeCurrentMode(polylineMode_Getter);
	}
	/// <summary>
	/// Every creation mode getter builds a fresh mode and adds the shared subscriptions, so a mode
	/// instance is never reused across switches.
	/// </summary>
	PolylineMarkupCreationMode polylineMode_Getter()
	{
		PolylineMarkupCreationMode polylineMode = new PolylineMarkupCreationMode(context);
		SubscribeForCreationMode(polylineMode);
		return polylineMode;
	}
	private void HandlePolygonModeClicked()
	{
		if (!currentMode.OverridePolygonModeClicked())
		{
			EnterPolygonMode();
		}
	}
	void EnterPolygonMode()
	{
		ChangeCurrentMode(PolygonMode_Getter);
	}
	PolygonMarkupCreationMode PolygonMode_Getter()
	{
		PolygonMarkupCreationMode polygonMode = new PolygonMarkupCreationMode(context);
		SubscribeForCreationMode(polygonMode);
		return polygonMode;
	}

	private void HandlePenModeClicked()
	{
		if (!currentMode.OverridePenModeClicked())
		{
			EnterPenMode();
		}
	}
	void EnterPenMode()
	{
		ChangeCurrentMode(PenMode_Getter);
	}
	PenMarkupCreationMode PenMode_Getter()
	{
		PenMarkupCreationMode penMode = new PenMarkupCreationMode(context);
		SubscribeForCreationMode(penMode);
		return penMode;
	}
	private void HandleEllipseModeClicked()
	{
		if (!currentMode.OverrideEllipseModeClicked())
		{
			EnterEllipseMode();
		}
	}
	void EnterEllipseMode()
	{
		ChangeCurrentMode(EllipseMode_Getter);
	}
	EllipseMarkupCreationMode  EllipseMode_Getter()
	{
		EllipseMarkupCreationMode ellipseMode = new EllipseMarkupCreationMode(context);
		SubscribeForCreationMode(ellipseMode);
		return ellipseMode;
	}
	private void HandleCropModeClicked()
	{
		if (!currentMode.OverrideCropModeClicked())
		{
			EnterCropMode();
		}
	}
	void EnterCropMode()
	{
		ChangeCurrentMode(CropMode_Getter);
	}
	/// <summary>
	/// Crop mode gets none of the creation-mode subscriptions, so it has no inspector-close or
	/// click transitions set here.
	/// </summary>
	CropImageMode  CropMode_Getter()
	{
		return new CropImageMode(context);
	}
	private void HandleRectModeClicked()
	{
		if (!currentMode.OverrideRectModeClicked())
		{
			EnterRectMode();
		}
	}
	private void EnterRectMode()
	{
		ChangeCurrentMode(RectMode_Getter);
	}
	RectMarkupCreationMode RectMode_Getter()
	{
		RectMarkupCreationMode mode = new RectMarkupCreationMode(context);
		SubscribeForCreationMode(mode);
		return mode;
	}

	private void HandleArrowModeClicked()
	{
		if (!currentMode.OverrideArrowModeClicked())
		{
			EnterArrowMode();
		}
	}
	private void EnterArrowMode()
	{
		ChangeCurrentMode(ArrowMode_Getter);
	}
	ArrowMarkupCreationMode ArrowMode_Getter()
	{
		ArrowMarkupCreationMode creationMode = new ArrowMarkupCreationMode(context);
		SubscribeForCreationMode(creationMode);
		return creationMode;
	}
	private void HandleLineModeClicked()
	{
		if (!currentMode.OverrideLineModeClicked())
		{
			EnterLineMode();
		}
	}
	private void EnterLineMode()
	{
		ChangeCurrentMode(LineMode_Getter);
	}
	LineMarkupCreationMode LineMode_Getter()
	{
		LineMarkupCreationMode creationMode = new LineMarkupCreationMode(context);
		SubscribeForCreationMode(creationMode);
		return creationMode;
	}
	private void HandleTextModeClicked()
	{
		if (!currentMode.OverrideTextModeClicked())
		{
			EnterTextMode();
		}
	}
	void EnterTextMode()
	{
		ChangeCurrentMode(TextMode_Getter);
	}
	TextMarkupCreationMode TextMode_Getter()
	{
		TextMarkupCreationMode textMode = new TextMarkupCreationMode(context);
		// Text and callout creation pass a handler that switches straight into text editing on the
		// new shape.
		SubscribeForCreationMode(textMode, HandleTextCreated);
		return textMode;
	}
	void HandleTextCreated(MPRect shape)
	{
		EnterTextEditModeOrDefault(shape);
	}
	private void HandleCalloutModeClicked()
	{
		if (!currentMode.OverrideCalloutModeClicked())
		{
			EnterCalloutMode();
		}
	}
	private void EnterCalloutMode()
	{
		ChangeCurrentMode(CalloutMode_Getter);
	}
	CalloutMarkupCreationMode CalloutMode_Getter()
	{
		CalloutMarkupCreationMode calloutMode = new CalloutMarkupCreationMode(context);
		SubscribeForCreationMode(calloutMode, HandleCalloutCreated);
		return calloutMode;
	}
	private void HandleCalloutCreated(MPCallout shape)
	{
		EnterTextEditModeOrDefault(shape);
	}

	/// <summary>
	/// Shared transitions for creation modes. Closing the inspector goes to default mode. Clicking
	/// another shape selects it in default mode, or opens 2D pin editing if it is the pin.
	/// Double-clicking opens text editing. The created handler is attached only when one is given.
	/// </summary>
	void SubscribeForCreationMode<MARKUP>(MarkupCreationMode<MARKUP> mode, Action<MARKUP> OnCreated = null) where MARKUP : class, IEditableMarkup
	{
		mode.OnInspectorClose += new Action(EnterDefaultMode);
		if (OnCreated != null)
			mode.OnCreated += OnCreated;
		mode.OnClickedOn += new Action<IEditableMarkup>(CreationMode_OnClickedOtherShape);
		mode.OnDoubleClicked += new Action<IEditableMarkup>(EnterTextEditModeOrDefault);
	}
	/// <summary>
	/// A null shape still switches to default mode, with nothing selected.
	/// </summary>
	void CreationMode_OnClickedOtherShape(IEditableMarkup shape)
	{
		if (shape != null && shape.Is2DPin())
		{
			EnterPositionMode2DOrCancel();
			return;
		}
		ChangeCurrentMode(() => DefaultMode_Getter(shape));
	}
	/// <summary>
	/// With no shape there is nothing to edit, so the editor falls back to default mode.
	/// </summary>
	void EnterTextEditModeOrDefault(IEditableMarkup shape)
	{
		if (shape != null)
		{
			ChangeCurrentMode(() => TextEditMode_Getter(shape));
			return;
		}
		EnterDefaultMode();
	}
	/// <summary>
	/// Finishing the text edit returns to default mode with the same shape selected.
	/// </summary>
	EditMarkupTextMode TextEditMode_Getter(IEditableMarkup shape)
	{
		EditMarkupTextMode editMode = new EditMarkupTextMode(context, context.guiEditText, shape);
		editMode.OnFinish += () => TextEditFinish(shape);
		return editMode;
	}
	void TextEditFinish(IEditableMarkup shape)
	{
		ChangeCurrentMode(() => DefaultMode_Getter(shape));
	}
	private void HandleDeafultModeClicked()
	{
		if (!currentMode.OverrideDeafultModeClicked())
		{
			EnterDefaultMode();
		}
	}
	private void EnterDefaultMode()
	{
		ChangeCurrentMode(DefaultMode_Getter);
	}
	EditMarkupsMode DefaultMode_Getter()
	{
		return DefaultMode_Getter(null);
	}
	/// <summary>
	/// The parameterless overload exists so the method can be passed as a Func&lt;IMarkupMode&gt;.
	/// This one selects the given shape, or nothing when it is null.
	/// </summary>
	EditMarkupsMode DefaultMode_Getter(IEditableMarkup shapeToSelect = null)
	{
		EditMarkupsMode editMode = new EditMarkupsMode(context, shapeToSelect);
		editMode.On2DPinClicked += DefaultMode_On2DPinClicked;
		editMode.OnTextMarkupDoubleClicked += EnterTextEditModeOrDefault;
		return editMode;
	}

	void DefaultMode_On2DPinClicked(IEditableMarkup obj)
	{
		EnterPositionMode2DOrCancel();
	}
	IMarkupMode MinimizedMode_Getter()
	{
		return new MinimizedMode();
	}
	/// <summary>
	/// Records whether the scene was already loaded before the loader runs. On the first success of
	/// the session with an issue, it applies the issue's view if the scene was freshly loaded or
	/// the caller asked for it. The callback is then delayed until the view request completes.
	/// Example: already loaded and no request gives needSetIssueView false, so
	/// forceChangeScreenshotFirstTime becomes true and the callback runs at once. A failure cancels
	/// the session.
	/// </summary>
	SceneLoaderMode SceneLoaderModeGetter(Action onLoadSuccess)
	{
		bool sceneWasAlreadyLoaded = SceneLoader.IsLoaded;
		SceneLoaderMode mode = new SceneLoaderMode();
		mode.OnFinish += (bool success) =>
		{
			if (success && onLoadSuccess != null)
			{
				Action onLoadSuccessFull = () => onLoadSuccess();
				bool usingAsyncForSetView = false;

				if (!isSceneOpened)
				{
					isSceneOpened = true;
					bool needSetIssueView = !sceneWasAlreadyLoaded || openData.setIssueViewOnOpenScene;
					var issueWrapper = this.openData.issueWrapper;
					if (issueWrapper != null)
					{
						if (needSetIssueView)
						{
							var setViewData = new Markers2.SetViewFromMarkerData { overrideWithThis = issueWrapper.GetData(), viewOptions = Markers2.ApplyIssueView.ViewByLockAndCameraImmediately() };
							usingAsyncForSetView = true;
							Singleton<Markers2>.Instance.RequestSetViewFromMarker_WithBlockerUI(setViewData, issueWrapper.issue, null, onLoadSuccessFull);
						}
						forceChangeScreenshotFirstTime = !needSetIssueView;
					}
				}
				if (!usingAsyncForSetView)
				{
					onLoadSuccessFull();
				}
			}
			else
			{
				CancelAll();
			}
		};
		return mode;
	}
	/// <summary>
	/// The target position is captured before the scene loads. The 3D positioning mode opens only
	/// after loading succeeds.
	/// </summary>
	void LoadSceneAndEnterPin3DMode()
	{
		Vector3? posTo = null;
		if (context.issuePosition3D != null)
		{
			posTo = context.issuePosition3D.Value.data;
		}
		Action HandleSceneLoded = () =>
		{
			ChangeCurrentMode(() => Positioning3dModeGetter(posTo));
		};
		ChangeCurrentMode(() => SceneLoaderModeGetter(HandleSceneLoded));
	}
	/// <summary>
	/// Only this background type counts as a texture that shows the issue pin.
	/// </summary>
	bool IsPinVisibleOnTexture(global::issue.BackgroundType etype)
	{
		return etype == global::issue.BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN;
	}
	/// <summary>
	/// Pin visibility for the screenshot is decided in this order. With an image layer, it follows
	/// the image type. An issue with clashes gets false. Any other existing issue gets true. A new
	/// issue uses the setting and marks it for write-back at finish.
	/// </summary>
	Position3DIssueMode Positioning3dModeGetter(Vector3? posTo)
	{
		bool isShowPin = false;
		if (context.imageLayer != null)
		{
			isShowPin = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
		}
		else
		{
			var issueWrapper = this.openData.issueWrapper;
			if (issueWrapper != null && MarkersHelper.HasClashes(issueWrapper.GetData()))
			{
				isShowPin = false;
			}
			else if (issueWrapper != null)
			{
				isShowPin = true;
			}
			else
			{
				isShowPin = Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot;
				usedSettingOf_PinVisibilityOn3DScreenshot = true;
			}
		}
		var openData = new Position3DIssueMode.OpenData() { IsChangedPos = false, pos = posTo, IsShowPinOnSheenshot = isShowPin };
		var mode = new Position3DIssueMode(context, context.bubbleHolder, context.guiSetPositionMode3D, openData);
		// Every way out of 3D positioning applies the result first and then opens the mode the
		// user moved to. The image-change exit uses the overload that takes the new texture.
		mode.OnDone += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterDefaultMode());
		};
		mode.OnTransitionToDefaultMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterDefaultMode());
		};
		mode.OnTransitionToArrowMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterArrowMode());
		};
		mode.OnTransitionToLineMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterLineMode());
		};
		mode.OnTransitionToTextMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterTextMode());
		};
		mode.OnTransitionToCalloutMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterCalloutMode());
		};
		mode.OnTransitionToRectMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterRectMode());
		};
		mode.OnTransitionToEllipseMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterEllipseMode());
		};
		mode.OnTransitionToPenMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterPenMode());
		};
		mode.OnTransitionToPolygonMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterPolygonMode());
		};
		mode.OnTransitionToPolylineMode += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterPolylineMode());
		};
		mode.OnTransitionToFinishAll += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => this.EnterFinishAllMode());
		};
		mode.OnTransitionToChangingImage += (Position3DIssueMode.ResultData res, global::issue.TextureInfo textureInfo) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, textureInfo);
		};
		mode.OnTransitionToTakeSceneScreenshot += (Position3DIssueMode.ResultData res) =>
		{
			ApplyPositioningResultAndOpenNextMode(res, () => EnterTakeSceneScreenshotUI());
		};
		return mode;
	}

	/// <summary>
	/// At open, cancelling stamp selection cancels the whole session. The last argument is true
	/// while regular issues are allowed.
	/// </summary>
	private void StartSelectionStampOnOpen()
    {
        context.selectStampUI.Open(context.stampTemplate?.id, (stampData) => OnPinSelected(stampData), () => CancelAll(), !GlobalObservers.regularIssuesCreationDisabled.Value);
    }

	/// <summary>
	/// Same picker as at open, but with no cancel handler, so closing it keeps the session.
	/// </summary>
	private void ChangePinType_clickCallback()
	{
		context.selectStampUI.Open(context.stampTemplate?.id, (stampData) => OnPinSelected(stampData), null, !GlobalObservers.regularIssuesCreationDisabled.Value);
	}
	private void OnPinSelected(IStampDataForList stamp)
	{
		HandleChangePinClicked(stamp);
	}

	/// <summary>
	/// On a sheet in 2D pin mode, the editor leaves to default mode, changes the pin, then
	/// re-enters pin editing on the new pin. Without a sheet and with 3D positioning allowed, it
	/// enters 3D positioning if needed. SetPinChangedType is called only when currentMode is a
	/// Position3DIssueMode at that moment.
	/// </summary>
	private void HandleChangePinClicked(IStampDataForList stamp)
	{
		if (!changePinAvaliableFlags.Value)
			return;
		if (context.sheetLayer != null)
		{
			if (currentMode.IsPin2DMode)
			{
				EnterDefaultMode();
				ChangePin(stamp);
				TryEnterPositionMode2D();
			}
			else
			{
				ChangePin(stamp);
			}
		}
		else
		{
			if (context.enabledPositioning == OpenData.PositionMode.Mode3D)
			{
				if (!currentMode.IsPosition3DIssueMode)
				{
					EnterPositionMode3D();
				}
				ChangePin(stamp);
				(currentMode as Position3DIssueMode)?.SetPinChangedType();
			}
			else
			{
				ChangePin(stamp);
			}
		}
	}
	/// <summary>
	/// A null stamp means the regular pin. The title is replaced only when it is empty or still
	/// equals the previous stamp's description. For example, "Leak" from the old stamp becomes the
	/// new stamp's text, while a title the user typed is kept. The history is cleared afterwards,
	/// so changes before a pin change cannot be undone.
	/// </summary>
	private void ChangePin(IStampDataForList stampData)
	{
		if (!changePinAvaliableFlags.Value)
			return;
		if (context.sheetLayer != null)
		{
			var markups = AsLayer(context.sheetLayer).markups;
			Vector2 sheetExtents = context.sheetLayer.sheetView.SheetExtents;
			if (stampData != null)
			{
				markups.ChangePinToStamp(sheetExtents, stampData.colorEnum, stampData.ABR);
			}
			else
			{
				markups.ChangePinToRegular(sheetExtents);
			}
		}
		else
		{
			if (stampData != null)
			{
				context.bubbleHolder.RefreshBubble(new global::StampsHelper.StampBubbleData()
				{
					ABR = stampData.ABR,
					color = ColorsDef.ConvertToColor(stampData.colorEnum)
				});
			}
			else
			{
				context.bubbleHolder.RefreshBubble();
			}
		}
		var name = context.enterTitleContainer.GetTitle();
		if (string.IsNullOrEmpty(name) || context.stampTemplate?.desc == name)
		{
			context.enterTitleContainer.SetTitle(stampData?.desc ?? string.Empty);
		}
		context.SetTemplate(stampData);
		context.history.Clear();
	}

	private void ApplyPositioningResultAndOpenNextMode(Position3DIssueMode.ResultData res, global::issue.TextureInfo textureInfo)
	{
		// Wraps the texture change so the generic overload below can treat it like any other next
		// mode.
		Action act = () => ChangeTextureByPhotoOrAttachAndGoDefaultMode(textureInfo);
		ApplyPositioningResultAndOpenNextMode(res, act);
	}
	/// <summary>
	/// A moved pin updates the 3D position and prepares a history entry. If a new screenshot is
	/// needed, that entry travels with the image data into the image context. Otherwise it is added
	/// straight away, and the next mode opens. A null opener cancels the session.
	/// </summary>
	private void ApplyPositioningResultAndOpenNextMode(Position3DIssueMode.ResultData res, Action nextModeOpener)
	{
		if (nextModeOpener == null)
		{
			UnityEngine.Debug.LogError("nextModeOpener == null, will Cancel issue creation");
		}
		Action final = () =>
		{
			if (nextModeOpener != null)
			{
				nextModeOpener();
			}
			else
			{
				CancelAll();
			}
		};
		MarkupsHistory.Position3DChanged positionChangingHistory = null;
		if (res.IsChangedPos)
		{
			var previousPos = context.issuePosition3D;
			var new3DPoints = new DataWithChange<Vector3> { changed = true, data = res.posTo };
			context.Set3DPosition(new3DPoints);
			positionChangingHistory = new MarkupsHistory.Position3DChanged(previousPos, new3DPoints);
		}
		// Forcing is used once per session, the first time this runs after the scene opened
		// without reapplying the issue view.
		bool forceChangeScreenshot = false;
		if (this.forceChangeScreenshotFirstTime && !this.forceChangeScreenshotFirstTime_FlagUsed)
		{
			this.forceChangeScreenshotFirstTime_FlagUsed = true;
			forceChangeScreenshot = true;
		}
		if (IsShouldChangeScreenshotWhenDonePosition3D(res.IsChangedPos, res.IsShowPinOnSheenshot, forceChangeScreenshot))
		{
			bool withPin = res.IsShowPinOnSheenshot;
			Action<global::issue.TextureInfo> whenTextureTaken = (global::issue.TextureInfo textureInfo) =>
			{
				var imageData = new ChangeImageLayerData(textureInfo) { historyAction = HistoryAction.ALLOW_MARKUPS_ON_NEW_TEXTURE };
				imageData.positionChangingHistory = positionChangingHistory;
				ChangeCurrentMode(() => ChangingImageContext_Getter(final, imageData));
			};
			ChangeCurrentMode(() => TakingShotAt3D_Getter(withPin, whenTextureTaken));
		}
		else
		{
			if (positionChangingHistory != null)
				context.history.AddHistory(positionChangingHistory);
			final();
		}
	}

	/// <summary>
	/// A new shot is needed when forced, when there is no markups or image layer, when the wanted
	/// pin visibility differs from the image type, for clash backgrounds, or when the pin moved on
	/// an image showing it. Example: an ATTACH image with the pin wanted gives false ≠ true, so a
	/// new shot is taken.
	/// </summary>
	private bool IsShouldChangeScreenshotWhenDonePosition3D(bool isChanged, bool IsPinShouldBeVisibleOnTexture, bool forceChangeScreenshot)
	{
		if (forceChangeScreenshot)
			return true;
		if (context.markupsLayer == null)
			return true;
		if (context.imageLayer == null)
			return true;
		if (IsPinShouldBeVisibleOnTexture != IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype))
			return true;
		if (context.imageLayer.textureInfo.etype == global::issue.BackgroundType.FROM_NAVIS_CLASH)
			return true;
		if (isChanged && context.imageLayer.textureInfo.etype == global::issue.BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN)
			return true;
		return false;
	}

	/// <summary>
	/// Ends the session when no 2D pin exists, because pin positioning cannot go on without one.
	/// </summary>
	private void EnterPositionMode2DOrCancel()
	{
		if (!TryEnterPositionMode2D())
		{
			UnityEngine.Debug.LogError("no 2d pin, this is not supported");
			CancelAll();
		}
	}

	/// <summary>
	/// Returns false when there is no sheet layer or the sheet has no pin markup. Callers decide
	/// the fallback.
	/// </summary>
	private bool TryEnterPositionMode2D()
	{
		IPinMarkup pin = null;
		if (context.sheetLayer != null)
		{
			pin = AsLayer(context.sheetLayer).markups.GetPinMarkup();
		}
		if (pin != null)
		{
			ChangeCurrentMode(() => Edit2DPinMode_Getter(pin));
			return true;
		}
		return false;
	}
	Edit2DPinMode Edit2DPinMode_Getter(IPinMarkup pin)
	{
		Edit2DPinMode mode = new Edit2DPinMode(context, pin);
		mode.OnInspectorClose += new Action(EnterDefaultMode);
		mode.OnClicked += new Action<IEditableMarkup>(Mode_OnClicked);
		mode.OnTextMarkupDoubleClicked += EnterTextEditModeOrDefault;
		return mode;
	}
	/// <summary>
	/// Clicking the pin keeps pin editing. Any other click, including empty space, goes to default
	/// mode with that markup selected.
	/// </summary>
	private void Mode_OnClicked(IEditableMarkup markup)
	{
		if (!(markup != null && markup.Is2DPin()))
		{
			ChangeCurrentMode(() => DefaultMode_Getter(markup));
		}
	}
	private void EnterPositionMode3D()
	{
		LoadSceneAndEnterPin3DMode();
	}
	/// <summary>
	/// Does nothing without a project scene, before the mode is even asked.
	/// </summary>
	private void HandleTakeSceneScreenshotClicked()
	{
		if (!LoadedProject.HasScene())
		{
			return;
		}
		if (!currentMode.OverrideTakeSceneScreenshotClicked())
		{
			EnterTakeSceneScreenshotUI();
		}
	}
	/// <summary>
	/// Chain of modes: load the scene, show the screenshot UI, take the shot, swap the image, then
	/// enter default mode. Cancelling the UI returns to default mode. The pin starts visible unless
	/// an image layer exists whose type does not show it.
	/// </summary>
	private void EnterTakeSceneScreenshotUI()
	{
		Action whenSceneLoaded = () =>
			{
				Action<bool> HandleTake = (bool resultPinVisible) =>
				{
					Action<global::issue.TextureInfo> whenTextureTaken = (global::issue.TextureInfo textureInfo) =>
					{
						var imageData = new ChangeImageLayerData(textureInfo) { historyAction = HistoryAction.ALLOW_MARKUPS_ON_NEW_TEXTURE };
						ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
					};
					ChangeCurrentMode(() => TakingShotAt3D_Getter(resultPinVisible, whenTextureTaken));
				};
				Action HandleCancel = () => EnterDefaultMode();
				bool pinVisible = true;
				if (context.imageLayer != null)
				{
					pinVisible = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
				}
				ChangeCurrentMode(() => TakeSceneScreenshotWithUIModeGetter(pinVisible, HandleTake, HandleCancel));
			};
		ChangeCurrentMode(() => SceneLoaderModeGetter(whenSceneLoaded));
	}
	TakeSceneScreenshotForIssueMode TakeSceneScreenshotWithUIModeGetter(bool pinVisible, Action<bool> HandleTake, Action HandleCancel)
	{
		BubbleWithData bubbleData = null;
		if (context.issuePosition3D != null)
		{
			bubbleData = new BubbleWithData(context.bubbleHolder, context.issuePosition3D.Value.data);
		}
		TakeSceneScreenshotForIssueMode mode = new TakeSceneScreenshotForIssueMode(context, context.container2, context.takeSceneScreenshotMode, pinVisible, bubbleData);
		mode.OnCancel += HandleCancel;
		mode.OnTake += HandleTake;
		return mode;
	}

	private void HandlePinModeClicked()
	{
		if (!currentMode.OverridePinModeClicked())
			EnterAllowedPositioningMode();
	}

	/// <summary>
	/// Returns true whenever 2D or 3D positioning was requested, even if 2D then cancels the
	/// session for lack of a pin. It returns false only when no positioning mode is allowed.
	/// </summary>
	private bool EnterAllowedPositioningMode()
	{
		if (context.enabledPositioning != null)
		{
			if (context.enabledPositioning.Value == OpenData.PositionMode.Mode2D)
			{
				EnterPositionMode2DOrCancel();
				return true;
			}
			if (context.enabledPositioning.Value == OpenData.PositionMode.Mode3D)
			{
				EnterPositionMode3D();
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// This and the following gesture methods only forward to the current mode. Its return value
	/// decides whether the gesture counts as handled.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse)
	{
		return currentMode.BlockMouseDown(mouse);
	}
	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return currentMode.ZoomGesture(center, value);
	}
	public virtual bool Wheel(Vector2 center, float value)
	{
		return currentMode.Wheel(center, value);
	}
	public bool Click(Vector2 mouse)
	{
		return currentMode.Click(mouse);
	}
	public bool DoubleClick(Vector2 mouse)
	{
		return currentMode.DoubleClick(mouse);
	}
	public bool Press(Vector2 mouse)
	{
		return currentMode.Press(mouse);
	}
	public bool Hover(Vector2 mouse)
	{
		return currentMode.Hover(mouse);
	}
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return currentMode.DragStart(mouseFrom, delta);
	}
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		currentMode.Drag(mouseFrom, delta);
	}
	public void FinishDrag()
	{
		currentMode.FinishDrag();
	}
	/// <summary>
	/// The cancel handler runs inside the closing action, after the editor is hidden and its state
	/// cleared.
	/// </summary>
	void CancelAll()
	{
		CloseWithAction(() =>
		{
			openData.cancelHandler();
		});
	}
	void OnTitleDone()
	{
		if (!currentMode.OverrideFinishAllClicked())
		{
			EnterFinishAllMode();
		}
	}
	/// <summary>
	/// Edit mode's done button and the title's done event share one path, and the mode may take
	/// over either.
	/// </summary>
	void HandleDoneEditMode()
	{
		if (!currentMode.OverrideFinishAllClicked())
		{
			EnterFinishAllMode();
		}
	}
	/// <summary>
	/// First captures a screenshot of the markups. When the screenshot is ready, it builds a
	/// template from the stamp in creation sessions, or a plain title template otherwise, and
	/// copies the raw markups of both layers. It writes back pin visibility if it came from
	/// settings, then closes and passes the ReturnData to the finish handler.
	/// </summary>
	void EnterFinishAllMode()
	{
		if (openData.issueWrapper != null && openData.editMode == OpenData.Mode.eEDIT)
		{
			Statistics.AddStat(StatActionType.EDIT_ISSUE_MARKUP);
		}
		Action<UnityEngine.Texture2D> HandleScreenshotReady = (UnityEngine.Texture2D screenshot) =>
		{
			var title = context.enterTitleContainer.GetTitle();
			IssueTemplateData template = null;
			if (openData.editMode == OpenData.Mode.eCREATION)
			{
				template = context.stampTemplate?.CreateIssueTemplate().nn;
				template?.SetTitle(title);
				StampType stampData = context.stampTemplate?.TryGetStamp();
				LSingleton<Stamps>.Instance.AddToRecent(stampData);
			}
			List<IRawData> markupsOnSheet = null;
			List<IRawData> markupsOnNewTexture = null;
			global::issue.TextureInfo? textureInfo = null;
			if (context.sheetLayer != null)
			{
				markupsOnSheet = AsLayer(context.sheetLayer).markups.GetCurrentMarkupsCopyInRawFormat();
			}
			if (context.imageLayer != null)
			{
				textureInfo = context.imageLayer.textureInfo;
				markupsOnNewTexture = AsLayer(context.imageLayer).markups.GetCurrentMarkupsCopyInRawFormat();
				if (this.usedSettingOf_PinVisibilityOn3DScreenshot)
				{
					Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
				}
			}
			aux.LocalTexture localTexture = new aux.LocalTexture(screenshot);
			DataWithChange<UnityEngine.Vector3>? new3DPoints = context.issuePosition3D;
			NN<IssueTemplateData> issueTemplate;
			if (template != null)
			{
				issueTemplate = GeneralHelper.CreateNN(template).Value;
			}
			else
			{
				issueTemplate = GeneralHelper.CreateNN(new IssueTemplateData(title)).Value;
			}
			ReturnData data = new ReturnData(issueTemplate, textureInfo, localTexture, markupsOnNewTexture, markupsOnSheet, new3DPoints);
			CloseWithAction(() =>
			{
				this.openData.finishHandler(data);
			});
		};
		ChangeCurrentMode(() => TakingShotAtMarkups_Getter(HandleScreenshotReady));
	}

	TakingShotAtMarkups TakingShotAtMarkups_Getter(Action<UnityEngine.Texture2D> handler)
	{
		TakingShotAtMarkups editMode = new TakingShotAtMarkups(context, context.container2);
		editMode.OnFinish += handler;
		return editMode;
	}
	/// <summary>
	/// Runs only while visible. It ticks the mode first, then each layer that exists.
	/// </summary>
	void Update()
	{
		if (IsVisible.Value)
		{
			this.currentMode.Tick();
			if (context.sheetLayer != null)
			{
				this.AsLayer(context.sheetLayer).Tick();
			}
			if (context.imageLayer != null)
			{
				this.AsLayer(context.imageLayer).Tick();
			}
		}
	}
	private void BringToFront()
	{
		ChangeMarkupLayer(eDrawOrederOperation.BRING_TO_FRONT);
	}
	private void BringForward()
	{
		ChangeMarkupLayer(eDrawOrederOperation.BRING_FORWARD);
	}
	private void SendBackward()
	{
		ChangeMarkupLayer(eDrawOrederOperation.SEND_BACKWARD);
	}
	private void SendToBack()
	{
		ChangeMarkupLayer(eDrawOrederOperation.SEND_TO_BACK);
	}
	/// <summary>
	/// Works on the selected markup in the current layer. A history entry with the old index is
	/// saved only when the order really changed, for example when bringing to front a markup that
	/// is already at the front.
	/// </summary>
	private void ChangeMarkupLayer(eDrawOrederOperation operation)
	{
		IEditableMarkup markup = currentMode.GetSelectedMarkup();
		if (markup != null)
		{
			var isChanged = context.currentLayer.markups.ChangeOrder(operation, markup, out int oldOrder);
			if (isChanged)
			{
				MarkupHelper.SaveMarkupOrderChanged(context, markup, oldOrder);
			}
		}
	}
	/// <summary>
	/// 2D pins cannot be copied. The clipboard holds the raw form, so one copy can be pasted many
	/// times.
	/// </summary>
	private void CopyMarkup()
	{
		IEditableMarkup markup = currentMode.GetSelectedMarkup();

		if (markup != null && !markup.Is2DPin())
		{
			context.clipboardMarkup = markup.Convert2Raw();
		}
	}
	/// <summary>
	/// The mode decides where the paste goes and may return null. After a paste, the clipboard is
	/// set to the new copy, so the next paste starts from it.
	/// </summary>
	private void PasteMarkup()
	{
		if (context.clipboardMarkup != null)
		{
			var newMarkup = currentMode.PasteMarkup(context.clipboardMarkup);
			if (newMarkup != null)
			{
				MarkupHelper.SaveCreatedMarkupHistory(context, newMarkup);
				context.clipboardMarkup = newMarkup.Convert2Raw();
			}
		}
	}
	IMarkupLayer AsLayer(IMarkupLayer layer)
	{
		return layer;
	}
	/// <summary>
	/// The picker runs only while attaching is interactable. Its result comes back to
	/// AddAttachment.
	/// </summary>
	private void HandleAttachClick()
	{
		if (AttachInteractableFlags.Value)
		{
			Singleton<AttachPictureWindow>.Instance.BeginInvoke((result, path) => AddAttachment(result, path), AttachPictureWindow.FilterMode.PICTURE);
		}
	}

    /// <summary>
    /// Rejects a cancelled or empty path. A texture with zero width or height is destroyed and
    /// dropped, and oversized images are scaled down. The mode may take over the image change. Any
    /// exception is logged rather than thrown.
    /// </summary>
    void AddAttachment(bool result, string path)
    {
        try
        {
            if (result && !string.IsNullOrEmpty(path))
            {
                Statistics.AddStat(StatActionType.ADD_ATTACHMENT);

                var texture = aux.TextureOperations.LoadTexture(path, true);
                if (texture.height == 0 || texture.width == 0)
                {
                    aux.TextureHelper.DestroyTexture(texture);
                    return;
                }

                texture = aux.TextureOperations.Scale2FitIfLargerForIssue(texture);

                var info = new global::issue.TextureInfo(new aux.LocalTexture(texture), global::issue.BackgroundType.ATTACH);
                if (!currentMode.OverrideChangingImageByPhotoOrAttach(info))
                {
                    ChangeTextureByPhotoOrAttachAndGoDefaultMode(info);
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
    }

    /// <summary>
    /// The mode is told that photo taking has started. AddPhoto tells it that it ended, whatever
    /// the result.
    /// </summary>
    private void HandlePhotoClick()
    {
        if (PhotoInteractableFlags.Value)
        {
            currentMode.HandlePhotoMode(true);
            Singleton<PhotoTaker>.Instance.TakePhoto((result, screenshot) => AddPhoto(result, screenshot), true);
        }
    }

    /// <summary>
    /// The photo is used only if the editor is still visible, the capture succeeded and the size is
    /// not zero. In every other case a non-null texture is destroyed so it does not stay in memory.
    /// </summary>
    void AddPhoto(bool result, Texture2D screenshot)
    {
        currentMode.HandlePhotoMode(false);
        if (WebCameraPhotoTaker.logsEnabled)
        {

            Debug.LogWarning("AddPhoto " + result);
            if (screenshot != null)
            {
                Debug.LogWarning("AddPhoto " + screenshot.width + "x" + screenshot.height);
            }
        }
        if (this.Visible && result && screenshot != null && screenshot.height != 0 && screenshot.width != 0)
        {
            try
            {
                screenshot = aux.TextureOperations.Scale2FitIfLargerForIssue(screenshot);
                Statistics.AddStat(StatActionType.ADD_PHOTO);
                var info = new global::issue.TextureInfo(new aux.LocalTexture(screenshot), global::issue.BackgroundType.PHOTO);
                if (!currentMode.OverrideChangingImageByPhotoOrAttach(info))
                {
                    ChangeTextureByPhotoOrAttachAndGoDefaultMode(info);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
        }
        else if (screenshot != null)
        {
            aux.TextureHelper.DestroyTexture(screenshot);
        }
    }
    /// <summary>
    /// Records the texture change together with its markups in the history, then returns to default
    /// mode.
    /// </summary>
    void ChangeTextureByPhotoOrAttachAndGoDefaultMode(global::issue.TextureInfo info)
	{
		var imageData = new ChangeImageLayerData(info) { historyAction = HistoryAction.SAVE_TEXTURE_CHANGE_WHITH_MARKUPS };
		ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
	}
	ChangingImageContext ChangingImageContext_Getter(Action nextModeOpener, ChangeImageLayerData imageData)
	{
		ChangingImageContext chemode = new ChangingImageContext(context, imageData);
		chemode.OnFinish += nextModeOpener;
		return chemode;
	}

	void ISheetPositionReciever.OnSheetPositionUpdated()
	{
		if (context.sheetLayer != null)
		{
			context.sheetLayer.OnSheetPositionUpdated();
			context.RefreshOtherMarkups(context.sheetLayer);
		}
	}
	/// <summary>
	/// The teardown runs as the finish callback of an image context given default data. It
	/// minimizes, clears and detaches the sheet layer, hides the editor, and clears history,
	/// clipboard, 3D position, other markups and the bubble. The caller's action runs only after
	/// all of that, and the memory reserve is released last.
	/// </summary>
	void CloseWithAction(Action act)
	{
		Action closingAction = () =>
		{
			ChangeCurrentMode(MinimizedMode_Getter);
			if (context.sheetLayer != null)
			{
				AsLayer(context.sheetLayer).ClearMarkups();
			}
			SetSheetLayer(null);
			context.markupsLayer = null;
			context.RefreshCurrentLayer(null);
			IsVisible.Value = false;
			context.history.Clear();
			context.clipboardMarkup = null;
			context.Set3DPosition(null);
			context.otherSheetMarkups.Close();
			context.bubbleHolder.DestoyBubble();
			if (act != null)
			{
				act();
			}
			DisposeCreationMemory();
		};
		ChangeCurrentMode(() => ChangingImageContext_Getter(closingAction, default));
	}

	/// <summary>
	/// Any earlier reserve is disposed before it is replaced, so at most one is held.
	/// </summary>
	void SaveCreationMemory(SceneBuilder.MemReserve reserve)
	{
		DisposeCreationMemory();
		this.creationMemoryReserve = reserve;
	}

	void DisposeCreationMemory()
	{
		if (this.creationMemoryReserve != null)
		{
			this.creationMemoryReserve.Dispose();
			this.creationMemoryReserve = null;
		}
	}
	public void Undo()
	{
		if (CanUndoFlags.Value)
		{
			context.history.Undo();
		}
	}
	public void Redo()
	{
		if (CanRedoFlags.Value)
		{
			context.history.Redo();
		}
	}
	/// <summary>
	/// Keeps the undo and redo flags in step with the stack sizes after each history change.
	/// </summary>
	void History_UndoRedoStackChanged()
	{
		HasUndoStack.Value = context.history.UndoStackLength > 0;
		HasRedoStack.Value = context.history.RedoStackLength > 0;
	}

	/// <summary>
	/// Tells the history whether the user is already looking at the view an entry belongs to.
	/// Unknown views return false.
	/// </summary>
	public bool IsOnTheView(HistoryOverView historyOverView)
	{
		switch (historyOverView)
		{
			case HistoryOverView.SHEET:
				return this.context.CurrentLayerIsSheet.Value;
			case HistoryOverView.IMAGE:
				return this.context.CurrentLayerIsImage.Value;
			case HistoryOverView.POSITION_3D:
				return this.currentMode.IsPosition3DIssueMode;
			case HistoryOverView.SHEET_PIN_2D:
				return this.currentMode.IsPin2DMode;
		}
		return false;
	}
	/// <summary>
	/// Returns true if already on the view or after switching to it. Example: IMAGE while the
	/// markups layer is the sheet returns false. POSITION_3D works only once a scene is loaded and
	/// still goes through the loader mode.
	/// </summary>
	public bool TrySetView(HistoryOverView historyOverView)
	{
		if (IsOnTheView(historyOverView))
		{
			return true;
		}
		switch (historyOverView)
		{
			case HistoryOverView.SHEET:
				if (context.markupsLayer != null && (object)context.markupsLayer == (object)context.sheetLayer)
				{
					EnterDefaultMode();
					return true;
				}
				break;
			case HistoryOverView.SHEET_PIN_2D:
				if (TryEnterPositionMode2D())
				{
					return true;
				}
				break;
			case HistoryOverView.IMAGE:
				if (context.markupsLayer != null && (object)context.markupsLayer == (object)context.imageLayer)
				{
					EnterDefaultMode();
					return true;
				}
				break;
			case HistoryOverView.POSITION_3D:
				if (SceneLoader.IsLoaded)
				{
					LoadSceneAndEnterPin3DMode();
					return true;
				}
				break;
		}
		return false;
	}
	/// <summary>
	/// The mode is told before the shape is removed, so it can let go of any reference to it. The
	/// inspector is not refreshed, because the shape is gone.
	/// </summary>
	public void Undo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			currentMode.HandleDeletingMarkupViaHistory(shape);
			markups.RemoveMarkup(shape);
		}, false);
	}
	/// <summary>
	/// The shape is rebuilt from the stored raw markup at its old index. A missing layer does
	/// nothing.
	/// </summary>
	public void Redo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem)
	{
		var layer = Getlayer(historyElem);
		if (layer != null)
		{
			var newShape = layer.markups.Convert2EditableMarkup(historyElem.newMarkup);
			layer.markups.AddMarkup(newShape, historyElem.markupIndex);
		}
	}
	public void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem)
	{
		var layer = Getlayer(historyElem);
		if (layer != null)
		{
			var oldShape = layer.markups.Convert2EditableMarkup(historyElem.wasMarkup);
			layer.markups.AddMarkup(oldShape, historyElem.markupIndex);
		}
	}
	public void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			currentMode.HandleDeletingMarkupViaHistory(shape);
			markups.RemoveMarkup(shape);
		}, false);
	}
	/// <summary>
	/// Finds the layer from the entry's view and the shape at its index. A missing layer or shape
	/// skips the action. The inspector is refreshed by default; removal, move, text, order and
	/// size-free entries pass false.
	/// </summary>
	private void ActOnShape<H>(H historyElem, Action<IEditableMarkup, MarkupManager> act, bool refreshInspector = true) where H : MarkupsHistory.MarkupHistoryElem
	{
		var layer = Getlayer(historyElem);
		if (layer != null)
		{
			var shape = layer.markups.GetShape(historyElem.markupIndex);
			if (shape != null)
			{
				act(shape, layer.markups);
				if (refreshInspector)
					AsInspectors(context).RefreshInspector();
			}
		}
	}
	/// <summary>
	/// Image entries use the image layer. Sheet and 2D pin entries use the sheet layer. Any other
	/// view, such as POSITION_3D, is logged and gives null.
	/// </summary>
	IMarkupLayer Getlayer(MarkupsHistory.MarkupHistoryElem historyElem)
	{
		if (historyElem.historyOverView == HistoryOverView.IMAGE)
		{
			return context.imageLayer;
		}
		else if ((HistoryOverView.SHEET == historyElem.historyOverView) || (HistoryOverView.SHEET_PIN_2D == historyElem.historyOverView))
		{
			return context.sheetLayer;
		}
		UnityEngine.Debug.LogError("unhandled layer type: " + historyElem.historyOverView);
		return null;
	}
	/// <summary>
	/// keepOldImageMarkups is set, so stepping between textures keeps the markups on the image.
	/// </summary>
	public void Undo_TextureChanged(MarkupsHistory.TextureChanged historyElem)
	{
		var imageData = new ChangeImageLayerData(historyElem.previous) { keepOldImageMarkups = true };
		ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
	}
	public void Redo_TextureChanged(MarkupsHistory.TextureChanged historyElem)
	{
		var imageData = new ChangeImageLayerData(historyElem.next) { keepOldImageMarkups = true };
		ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
	}
	/// <summary>
	/// The mode is told about the restored position, so it can update anything it shows for it.
	/// </summary>
	public void Undo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged)
	{
		context.Set3DPosition(position3DChanged.previous);
		currentMode.HandleIssuePositionChangedViaHistory(context.issuePosition3D);
	}
	public void Redo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged)
	{
		context.Set3DPosition(position3DChanged.next);
		currentMode.HandleIssuePositionChangedViaHistory(context.issuePosition3D);
	}
	public void Undo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.from);
		}, false);
	}
	public void Redo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.to);
		}, false);
	}
	/// <summary>
	/// Text edits can resize the box, so the saved position is restored along with the text.
	/// </summary>
	public void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.text = historyElem.textFrom;
		}, false);
	}
	public void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.text = historyElem.textTo;
		}, false);
	}
	/// <summary>
	/// Unlike text edits, size changes refresh the inspector, so its size control shows the
	/// restored value.
	/// </summary>
	public void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem)
	{

		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.textSize = historyElem.sizeFrom;
		});
	}
	public void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem)
	{

		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.textSize = historyElem.sizeTo;
		});
	}
	public void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem)
	{

		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.strokeThickness = historyElem.strokeThicknessFrom;
		});
	}
	public void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem)
	{

		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.strokeThickness = historyElem.strokeThicknessTo;
		});
	}
	public void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.arrowSize = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.arrowSize = historyElem.newValue;
		});
	}
	public void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eStrokeType = historyElem.oldValue;
		});
	}
	public void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eStrokeType = historyElem.newValue;
		});
	}
	public void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eTextColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eTextColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.textAlignment = historyElem.oldValue;
		});
	}
	public void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.textAlignment = historyElem.newValue;
		});
	}
	public void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eStrokeColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eStrokeColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eFillColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eFillColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eOpacity = historyElem.oldValue;
		});
	}
	public void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eOpacity = historyElem.newValue;
		});
	}
	public void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eArrowStart = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eArrowStart = historyElem.newValue;
		});
	}
	public void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eArrowEnd = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.eArrowEnd = historyElem.newValue;
		});
	}
	/// <summary>
	/// Moves the shape from markupIndex to oldMarkupIndex, then swaps the two fields so the record
	/// points the other way. Example: stored 5 and 2, undo passes (5,2) and leaves 2 and 5 for
	/// redo's (2,2→5).
	/// </summary>
	public void Undo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			markups.ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
			var temp = historyElem.oldMarkupIndex;
			historyElem.oldMarkupIndex = historyElem.markupIndex;
			historyElem.markupIndex = temp;
		}, false);
	}
	/// <summary>
	/// Same steps as undo. The swapped fields make this call reverse the previous one.
	/// </summary>
	public void Redo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			markups.ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
			var temp = historyElem.oldMarkupIndex;
			historyElem.oldMarkupIndex = historyElem.markupIndex;
			historyElem.markupIndex = temp;
		}, false);
	}
	/// <summary>
	/// Stamp properties are applied only when the indexed shape is a StampEditableShape. Any other
	/// shape logs an error and nothing changes.
	/// </summary>
	public void Undo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinColor = historyElem.oldValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Redo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinColor = historyElem.newValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Undo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinSize = historyElem.oldValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Redo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinSize = historyElem.newValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Undo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinVisible = historyElem.oldValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Redo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			StampEditableShape stampMarkup = shape as StampEditableShape;
			if (stampMarkup != null)
			{
				stampMarkup.PinVisible = historyElem.newValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}


	/// <summary>
	/// Regular pin properties go through As2DPin. A shape that is not a 2D pin logs an error.
	/// </summary>
	public void Undo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			var pinMarkup = shape.As2DPin();
			if (pinMarkup != null)
			{
				pinMarkup.PinSize = historyElem.oldValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Redo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			var pinMarkup = shape.As2DPin();
			if (pinMarkup != null)
			{
				pinMarkup.PinSize = historyElem.newValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}

	public void Undo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			var pinMarkup = shape.As2DPin();
			if (pinMarkup != null)
			{
				pinMarkup.PinVisible = historyElem.oldValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}
	public void Redo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			var pinMarkup = shape.As2DPin();
			if (pinMarkup != null)
			{
				pinMarkup.PinVisible = historyElem.newValue;
			}
			else
			{
				UnityEngine.Debug.LogError("index does not belong to stamp markup");
			}
		});
	}

	public void Undo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.hasCalloutBorder = historyElem.oldValue;
		});
	}
	public void Redo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged historyElem)
	{
		ActOnShape(historyElem, (shape, markups) =>
		{
			shape.hasCalloutBorder = historyElem.newValue;
		});
	}
	/// <summary>
	/// Passes input to the open inspector, and is active only while one is open. Fill logs every
	/// known inspector under one heading, whichever is open.
	/// </summary>
	class InspectorHotKeys : IToggleConsumer
	{
		GUICreateIssueMarkup context;
		public bool IsActive => context.currentInspector != null;
		public InspectorHotKeys(GUICreateIssueMarkup context)
		{
			this.context = context;
		}
		public void Consume(IReusableData inputData)
		{
			if (context.currentInspector != null)
				context.currentInspector.Consume(inputData);
		}

		void IConsumer.Fill(Input2Log log)
		{
			List<IInspector> inspectors = new List<IInspector>();
			inspectors.Add(context.rectInspector);
			inspectors.Add(context.arrowInspector);
			inspectors.Add(context.textInspector);
			inspectors.Add(context.calloutInspector);
			inspectors.Add(context.ellipseInspector);
			inspectors.Add(context.polygonInspector);
			inspectors.Add(context.penInspector);
			inspectors.Add(context.stampPinInspector);
			inspectors.Add(context.regularPinInspector);
			log.Add("Inspectors");
			log.AddTab();
			foreach (var item in inspectors)
			{
				item.Fill(log);
			}
			log.RemoveTab();
		}
	}
}
