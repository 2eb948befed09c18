/*
 * Overlays measurement markups on a sheet view and sends gestures and keyboard input to whichever
 * mode is current: default, ruler, area, polyline, angle or calibration. Show takes the sheet, its
 * existing viewport rects and the view, draws viewports as green rectangles, builds snapping and a
 * distance calculator, and enters default mode. Close stops snapping, hides the overlay and clears
 * it. Each mode gets a Context struct that reaches back into this component's private state to
 * spawn or remove markups, snap points, switch modes and scroll the document. A nested evented
 * property tracks whether the current sheet permits editing viewports.
 */
using System;
using System.Collections.Generic;
using markup;
using markup.create;
using UnityEngine;
using vim;
using ralveto;
using static ralveto.Project;
using PropsHelper;
using Measurements2D;
using aux;
using Vector2 = UnityEngine.Vector2;
using DefaultMode = Measurements2D.DefaultMode;
using GalnotroNs;

public class SheetMeasurement : MonoBehaviour, IAdvancedGestureHandler, input2.IToggleConsumer
{
	[SerializeField] private Canvas canvas;
	[SerializeField] private MeasurementMarkupShapeDrawer markupsShapeDrawer;
	[SerializeField] private ModesToolbar modesToolbar;
	[SerializeField] private MeasurementInspector inspector;
	[SerializeField] private NotificationTip5 ctrlTipNotification;

	[Header("Toolbar Mode - Default")]
	[SerializeField] private ToolbarDefaultMode toolbarDefaultMode;
	[Header("Toolbar Mode - Create Viewport")]
	[SerializeField] public ToolbarCreateViewportMode toolbarCreateViewportMode;

	[SerializeField] private GUIGesturesHandler5 gestureHandler;

	private bool isActive;
	private ViewportListController viewportListController => LSingleton<ViewportListController>.Instance;

	private MarkupDragComponent<MeasurementMarkupShapeDrawer, IEditableMarkup> dragComponent;
	private HoverCursorComponent<MeasurementMarkupShapeDrawer, IEditableMarkup> hoverComponent;
	private ClickStrategy<IEditableMarkup> clickStrategy;

	private IMode currentMode;
	private Sheet sheetDoc;
	/// <summary>
	/// Sheet bounds with width normalised to 1 and height equal to the aspect ratio; filled in
	/// Show.
	/// </summary>
	private Rect sheetRect;
	private float widthPoints;
	private PDVFSheetView5 pdfView;

	private SheetDistanceCalculator distanceCalculator;
	private SheetRulerSnapping snapping;
	/// <summary>
	/// Compared by delegate equality in ChangeCurrentMode, so method-group getters such as
	/// CreateRulerModeGetter match across calls.
	/// </summary>
	private Func<IMode> lastCreationModeGetter;
	private Vector2 sheetSize;
	private List<MPMeasurement> markups = new List<MPMeasurement>();
	private ScrollOnBorderHelper scrollOnBorderHelper;
	private IToolbarMode[] toolbarModesArray;

	private Action<List<IRawData>> OnCreateIssue;
	private Action OnCancel;
	private MPMeasurement selectedMarkup;
	private bool needRefreshRender;
	/// <summary>
	/// Earliest Time.time at which the next deferred render refresh may run.
	/// </summary>
	private float lastRefreshRenderTime;
	public bool IsActive { get { return isActive; } }
	/// <summary>
	/// Number of viewports passed to the last Show; together with the custom viewports it decides
	/// whether the no-viewports message appears.
	/// </summary>
	private int countViewports;
	public event Action<SSheet> OnSaveCurrentSheetRequested;
	private int countCustomViewports => customViewports?.Count ?? 0;

	private List<input2.TriggerData> triggers = new List<input2.TriggerData>();
	/// <summary>
	/// True while the current mode was chosen by Awake or Show rather than by the user entering a
	/// creation mode; it suppresses the ctrl tip.
	/// </summary>
	private bool lastModeSetupByApp = true;
	/// <summary>
	/// Maps each custom viewport to its drawn rectangle, so it can be replaced, removed or
	/// highlighted later.
	/// </summary>
	private Dictionary<CustomViewport, IEditableMarkup> customViewportsMarkups = new Dictionary<CustomViewport, IEditableMarkup>();
	private List<CustomViewport> customViewports = new List<CustomViewport>();
	private CustomViewportDistanceCalculator customViewportDistanceCalculator;
	private CanEditCurrentDocument canEditCurrentDoc;
	private SnappingSheetHandle5 spawnedSnap;

	private void Awake()
	{
		markupsShapeDrawer.Init(MarkupsViewDecorator.TextureType.Default);
		modesToolbar.OnButtonClicked += ModesToolbar_OnButtonClicked;

		SelectedClickStrategy selectedClickStrategy = new SelectedClickStrategy();
		// Hover uses the wrapping strategy, while the drag component below gets the inner selected
		// strategy directly.
		clickStrategy = new Measurement2DClickStrategy<IEditableMarkup>(selectedClickStrategy);

		dragComponent = new MarkupDragComponent<MeasurementMarkupShapeDrawer, IEditableMarkup>(markupsShapeDrawer, selectedClickStrategy);
		hoverComponent = new HoverCursorComponent<MeasurementMarkupShapeDrawer, IEditableMarkup>(markupsShapeDrawer, clickStrategy, false);

		// currentMode is still null here, so nothing is closed before the first default mode is
		// built.
		EnterDefaultMode();
		lastModeSetupByApp = true;

		toolbarDefaultMode.OnButtonBackClicked += ButtonBack_ClickHandler;
		// Flips the stored iPad snapping flag that Context.IsIpadSnapEnabled reads.
		toolbarDefaultMode.OnToggleSnappingClicked += () => { toolbarDefaultMode.SetIPadSnappingState(!toolbarDefaultMode.IPadSnappingValue); };
		toolbarDefaultMode.OnButtonCreateIssueClicked += ButtonCreateIssue_ClickHandler;
		toolbarDefaultMode.OnRefreshShapeLabelsRequested += UnitsDropdowns_OnRebuildLabelsRequestedHandler;

		InitHotkeys();

		// A new drawer rect changes the visible area, so snap candidates are recomputed for it.
		markupsShapeDrawer.OnRectChanged += () => { RecalculateSnapping(); };

		ctrlTipNotification.Init(
			"Measurement_ctrltipSaveKey",
			() => { return UserText.Measurements_CtrlTipCaption; },
			true);

		// Ruler is the fallback for Context.EnterToLastCreatingMode until the user enters another
		// creation mode.
		lastCreationModeGetter = CreateRulerModeGetter;

		// Consumed only by Context.TryScrollOnBorder.
		scrollOnBorderHelper = new ScrollOnBorderHelper(0, 0, 49, 33, 50);

		// Lets TurnOffAllToolbarModes hide every toolbar before one is shown.
		toolbarModesArray = new IToolbarMode[] {
			toolbarDefaultMode,
			toolbarCreateViewportMode };

		// The getter reads sheetDoc on every refresh, so it follows the sheet set by later Show
		// calls.
		canEditCurrentDoc = new CanEditCurrentDocument(() => sheetDoc);

		// While these dialogs' canvases are present, gesture input over them is blocked.
		SubscribeToDynamicUIBlocker<InputWindow>(x => x.Canvas);
		SubscribeToDynamicUIBlocker<CalibrationDialog>(x => x.Canvas);
	}

	/// <summary>
	/// Adds the dialog canvas as a gesture blocker now if the singleton exists, otherwise once it
	/// is instantiated. The local function removes itself from the event first, so a later
	/// instantiation does not add the blocker a second time.
	/// </summary>
	private void SubscribeToDynamicUIBlocker<T>(Func<T, Canvas> blockCanvasGetter) where T : MonoBehaviour
	{
		if (Singleton<T>.IsInstantiated())
		{
			DynamicUIBlocker();
		}
		else
		{
			Singleton<T>.OnInstantiated += DynamicUIBlocker;
		}

		void DynamicUIBlocker() 
		{
			Singleton<T>.OnInstantiated -= DynamicUIBlocker;
			Canvas blockCanvas = blockCanvasGetter(Singleton<T>.Instance);
			gestureHandler.AddCanvasBlocker(blockCanvas);
		}
	}


	void LateUpdate()
	{
		if (isActive)
		{
			markupsShapeDrawer.DrawSelection();

			// Runs only while active, so deferred refreshes wait while the overlay is hidden.
			RefreshRenderTimer();
		}
	}

	/// <summary>
	/// Throttles deferred refreshes to one per 1.5 s. Example: a refresh runs at t=10 and sets the
	/// gate to 11.5; a request at t=10.2 stays pending until the first frame with Time.time above
	/// 11.5.
	/// </summary>
	private void RefreshRenderTimer()
	{
		if (needRefreshRender && lastRefreshRenderTime < Time.time)
		{
			lastRefreshRenderTime = Time.time + 1.5f;
			needRefreshRender = false;
			pdfView?.RefreshRender();
		}
	}

	/// <summary>
	/// Rebuilds custom viewports from the stored sheet's user viewports. Old rectangles are removed
	/// first. A missing sheet or list leaves the set empty. sheetDoc itself must already be set by
	/// Show.
	/// </summary>
	private void RefreshCustomViewports()
	{
		ClearCustomViewportMarkups();
		customViewports.Clear();

		if (sheetDoc.sheet != null && sheetDoc.sheet.userViewports != null)
		{
			sheetDoc.sheet.userViewports.ForEach((port) =>
			{
				customViewports.Add(new CustomViewport(port));
			});
		}

		customViewports.ForEach((cp) =>
		{
			SpawnCustomViewport(cp);
		});
	}

	private void SpawnCustomViewport(CustomViewport cp)
	{
		// Re-spawning the same viewport replaces its old rectangle instead of drawing a duplicate.
		if (customViewportsMarkups.ContainsKey(cp))
		{
			markupsShapeDrawer.RemoveMarkup(customViewportsMarkups[cp]);
		}

		MPRect shape = CreatePortByUV(cp.UV);
		SetColor(shape);
		markupsShapeDrawer.AddMarkup(shape);
		customViewportsMarkups[cp] = shape;
	}

	private void ClearCustomViewportMarkups()
	{
		foreach (var item in customViewportsMarkups)
		{
			markupsShapeDrawer.RemoveMarkup(item.Value);
		}

		customViewportsMarkups.Clear();
	}

	/// <summary>
	/// Binds the overlay to a sheet and view. State is stored first, because the later steps
	/// (snapping, custom viewports, distance calculator, edit permission) read these fields.
	/// </summary>
	public void Show(Sheet sheetDoc, List<Rect> existingViewPorts, Vector2 sheetSize, float widthPoints, Rect rect, ISheetView sheetView, Action OnCancel, Action<List<IRawData>> OnCreateIssue)
	{
		this.sheetDoc = sheetDoc;
		// Example: sheetSize (1000, 700) gives rect (0, 0, 1, 0.7), the space in which viewport
		// rects are drawn.
		sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
		this.sheetSize = sheetSize;
		this.widthPoints = widthPoints;
		this.OnCancel = OnCancel;
		this.OnCreateIssue = OnCreateIssue;

		// A non-PDF view leaves pdfView null, which disables snapping, precise distances, render
		// refreshes and scrolling.
		pdfView = sheetView as PDVFSheetView5;

		countViewports = existingViewPorts.Count;

		// Drops any selection left over from a previous sheet.
		SelectMP(null);

		// Existing viewports are added in the callback passed to Refresh, so they are drawn once
		// the drawer has finished refreshing.
		Action OnRefreshFinish = () =>
		{
			foreach (Rect port in existingViewPorts)
			{
				MPRect shape = CreatePortByUV(port);
				SetColor(shape);
				markupsShapeDrawer.AddMarkup(shape);
			}
		};

		markupsShapeDrawer.Refresh(OnRefreshFinish, pdfView, rect);

		// Subscribes to document changes before custom viewports are built.
		Open();

		if (pdfView != null)
		{
			snapping = new SheetRulerSnapping(pdfView);
			RecalculateSnapping();
		}

		// Resets to default mode; marking it as set by the app keeps the ctrl tip from showing on
		// the next mode switch.
		EnterDefaultMode();
		lastModeSetupByApp = true;

		// Must precede SetupDistanceCalculator, which receives this freshly rebuilt list.
		RefreshCustomViewports();
		SetupDistanceCalculator(customViewports);

		// Re-evaluates edit rights for the newly bound sheet.
		canEditCurrentDoc.OnDocumentChangeHandler();
	}

	/// <summary>
	/// Only flags the request; LateUpdate performs it under the throttle.
	/// </summary>
	public void TryToRefreshDocRender()
	{
		needRefreshRender = true;
	}

	/// <summary>
	/// Renders immediately and cancels any pending deferred refresh.
	/// </summary>
	public void ForceRefreshDocRender()
	{
		needRefreshRender = false;
		pdfView?.RefreshRender();
	}

	private void Open()
	{
		SetIsVisible(true);
	}

	/// <summary>
	/// Converts the view's UV rect into markup space, where width is 1 and height follows the image
	/// aspect. Example: image 2000×1400 gives koef 0.7, so a view y of 0.5 becomes 0.35.
	/// </summary>
	private void RecalculateSnapping()
	{
		if (snapping != null && pdfView != null)
		{
			Rect view = pdfView.GetCurrentViewUV();
			float koef = markupsShapeDrawer.currentImageRect.height / markupsShapeDrawer.currentImageRect.width;
			view.y *= koef;
			view.height *= koef;

			snapping.Recalcualte(view, markupsShapeDrawer.rectWidth);
		}
	}

	public void SetImageRect(Rect rect)
	{
		markupsShapeDrawer.SetImageRect(rect);
	}

	/// <summary>
	/// Stops snapping, hides and unsubscribes, drops the cancel callback, then clears markups and
	/// the snap indicator.
	/// </summary>
	public void Close()
	{
		if (snapping != null)
		{
			snapping.StopAndClear();
			snapping = null;
		}

		SetIsVisible(false);
		OnCancel = null;
		Clear();
	}

	private void Clear()
	{
		ClearCustomViewportMarkups();
		markups.Clear();
		ToggleSnappingShapeOff();
	}

	/// <summary>
	/// Always unsubscribes first, so repeated Show calls never leave a double subscription.
	/// </summary>
	private void SetIsVisible(bool value)
	{
		canvas.enabled = value;
		isActive = value;
		markupsShapeDrawer.Visible = value;

		Unsubscribe();

		if (value)
		{
			Subscribe();
		}
	}

	private void Subscribe()
	{
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += ChangeDocumentsHandler;
	}

	private void Unsubscribe()
	{
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments -= ChangeDocumentsHandler;
	}

	/// <summary>
	/// Each change whose document UUID matches this sheet rebuilds viewports, passes them to the
	/// custom distance calculator and rebuilds labels. Duplicate entries repeat the work.
	/// </summary>
	private void ChangeDocumentsHandler(List<DocumentChange> list)
	{
		list.ForEach((docChange) =>
		{
			if (docChange.doc.UUID == sheetDoc.UUID)
			{
				RefreshCustomViewports();
				customViewportDistanceCalculator.RefreshViewports(customViewports);
				RecalcAllMeasurements();
			}
		});
	}

	/// <summary>
	/// This component comes first, then the GUI gesture handler.
	/// </summary>
	public List<IGestureHandler> GetGestureHandlers()
	{
		return new List<IGestureHandler>{ 
			this,
			gestureHandler};
	}

	/// <summary>
	/// The custom viewport calculator is always built and kept for later refreshes. The precise
	/// calculator is built only for a PDF view whose sheet is evaluated for precise viewports;
	/// otherwise null is passed to the common calculator.
	/// </summary>
	private void SetupDistanceCalculator(List<CustomViewport> viewports)
	{
		PreciseSheetDistanceCalculator preciseViewportCalulator = null;
		customViewportDistanceCalculator = new CustomViewportDistanceCalculator(sheetSize, viewports);

		if (pdfView != null && sheetDoc?.sheet?.IsSheetEvaluatedForPreciseViewports() == true)
		{
			preciseViewportCalulator = new PreciseSheetDistanceCalculator(pdfView, pdfView.GetDocumentViewports());
		}

		distanceCalculator = new CommonSheetDistanceCalculator(sheetDoc, preciseViewportCalulator, customViewportDistanceCalculator, sheetSize);
	}

	/// <summary>
	/// Takes a UV rect and scales only y by sheetRect.height. Example: UV (0.1, 0.2, 0.4, 0.5) with
	/// height 0.7 gives centre (0.3, 0.315) and size (0.4, 0.35). The result cannot be moved.
	/// </summary>
	private MPRect CreatePortByUV(Rect portUV)
	{
		Vector2 pos = portUV.center;
		Vector2 size = portUV.size;

		pos.y *= sheetRect.height;
		size.y *= sheetRect.height;

		RectMarkupData data = new RectMarkupData(eRectType.RECT, pos, size, 0f, null);
		data.SetMovable(false);

		return new MPRect(data, markupsShapeDrawer.GetAuxData());
	}

	private void SetColor(MPRect shape)
	{
		shape.eOpacity = OpacityTypeEnum.None;
		shape.eFillColor = ColorTypeEnum.LightGreen;
		shape.eStrokeType = LineTypeEnum.None;

		shape.eStrokeType = LineTypeEnum.Type1;
		// One point in unit-width space; for example, widthPoints 1000 gives 0.001.
		shape.strokeThickness = 1f / widthPoints;
		shape.eStrokeColor = ColorTypeEnum.Green;
	}

	private void UnitsDropdowns_OnRebuildLabelsRequestedHandler()
	{
		RecalcAllMeasurements();
	}

	/// <summary>
	/// Rebuilds the label text of every tracked measurement, e.g. after a units change or a
	/// viewport change.
	/// </summary>
	private void RecalcAllMeasurements()
	{
		if (markups != null)
		{
			foreach (MPMeasurement markup in markups)
			{
				markup.RebuildTexts();
			}
		}
	}

	/// <summary>
	/// Selecting the already-selected markup does nothing; otherwise the old markup loses its
	/// handles and highlight before the new one gets them. Null only deselects.
	/// </summary>
	private void SelectMP(MPMeasurement mp)
	{
		if (selectedMarkup == mp)
		{
			return;
		}

		if (selectedMarkup != null)
		{
			selectedMarkup.ToggleHandlesVisible(false);
			selectedMarkup.ShowSelection = false;
		}

		selectedMarkup = mp;

		if (selectedMarkup != null)
		{
			selectedMarkup.ToggleHandlesVisible(true);
			selectedMarkup.ShowSelection = true;
		}
	}

	private void ButtonBack_ClickHandler()
	{
		OnCancel?.Invoke();
	}

	/// <summary>
	/// When a mode needs viewports and none exist on an editable sheet, calibration opens with the
	/// no-viewports message instead. Calibration entered directly on an editable sheet with no
	/// custom viewports asks to create one.
	/// </summary>
	private void ModesToolbar_OnButtonClicked(ModesToolbar.eModeType mode)
	{
		if (NeedToShowCreateViewportMessageBeforeEnteringMode(mode))
		{
			EnterCalibrationMode(CalibrationMode.eOpenType.SHOWNOVIEWPORTSMESSAGE);
		}
		else
		{
			switch (mode)
			{
				case ModesToolbar.eModeType.DEFAULT:
					EnterDefaultMode();
					break;
				case ModesToolbar.eModeType.CREATE_RULER:
					EnterCreateRulerMode();
					break;
				case ModesToolbar.eModeType.CREATE_AREA:
					EnterCreateAreaMode();
					break;
				case ModesToolbar.eModeType.CREATE_POLYLINE:
					EnterCreatePolylineMode();
					break;
				case ModesToolbar.eModeType.CREATE_ANGLE:
					EnterCreateAngleMode();
					break;
				case ModesToolbar.eModeType.CALIBRATION:
					CalibrationMode.eOpenType openType = CalibrationMode.eOpenType.DEFAULT;
					
					if (countCustomViewports == 0 && canEditCurrentDoc.Value)
					{
						openType = CalibrationMode.eOpenType.SHOWCREATENEWVIEWPORTMESSAGE;
					}
					EnterCalibrationMode(openType);
					break;
			}
		}
	}

	/// <summary>
	/// Example: an editable sheet with 0 existing and 0 custom viewports and CREATE_RULER gives
	/// true; on a read-only sheet it gives false, so the ruler opens anyway.
	/// </summary>
	private bool NeedToShowCreateViewportMessageBeforeEnteringMode(ModesToolbar.eModeType mode)
	{
		return canEditCurrentDoc.Value && 
		       countViewports == 0 &&
		       countCustomViewports == 0 &&
		       !CanEnterModeWithoutAViewports(mode);
	}

	private bool CanEnterModeWithoutAViewports(ModesToolbar.eModeType mode)
	{
		return mode == ModesToolbar.eModeType.DEFAULT || mode == ModesToolbar.eModeType.CALIBRATION;
	}

	private void CreateViewportMode_ButtonCancelClickHandler()
	{
		EnterToToolbarDefaultMode();
	}

	private void CreateViewportMode_ButtonDoneClickHandler()
	{
	}

	private void TurnOffAllToolbarModes()
	{
		foreach (IToolbarMode toolbar in toolbarModesArray)
		{
			toolbar.SetIsVisible(false);
		}
	}

	private void EnterToToolbarDefaultMode()
	{
		TurnOffAllToolbarModes();
		toolbarDefaultMode.SetIsVisible(true);
	}

	private void EnterToToolbarCreateViewportMode(bool inputFieldEnabled)
	{
		TurnOffAllToolbarModes();
		toolbarCreateViewportMode.SetIsVisible(true);
		toolbarCreateViewportMode.SetIsInputFieldVisible(inputFieldEnabled);
	}

	/// <summary>
	/// Spawns one snap indicator lazily and reuses it until ToggleSnappingShapeOff recycles it.
	/// </summary>
	private void DrawSnapping(Vector2 pos, bool isIntersectionType)
	{
		if (spawnedSnap == null)
		{
			spawnedSnap = markupsShapeDrawer.GetAuxData().SpawnRulerSnap();
		}

		spawnedSnap.SetPosition(pos, markupsShapeDrawer.currentImageRect.size);
		spawnedSnap.Toggle(isIntersectionType);
	}

	private void ToggleSnappingShapeOff()
	{
		if (spawnedSnap != null)
		{
			spawnedSnap.Recycle();
			spawnedSnap = null;
		}
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	/// <summary>
	/// Forwards to the mode but never reports the click as handled.
	/// </summary>
	public bool Click(Vector2 mouse)
	{
		currentMode?.Click(mouse);
		return false;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return currentMode?.DoubleClick(mouse) ?? false;
	}

	public bool Press(Vector2 mouse)
	{
		return currentMode.Press(mouse);
	}

	public void PressUp()
	{
	}

	public bool RightClick(Vector2 mouse)
	{
		return currentMode.RightClick(mouse);
	}

	/// <summary>
	/// Consults the mode only while active; inactive hovers are never consumed.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		bool needConsumeMouseStay = false;

		if (isActive)
		{
			needConsumeMouseStay = currentMode.Hover(mouse);
		}

		return needConsumeMouseStay;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		bool currentWorkMode = false;

		if (isActive)
		{
			currentWorkMode = currentMode.DragStart(mouseFrom, delta);
		}

		return currentWorkMode;
	}

	/// <summary>
	/// Collects text data of all measurements first, then their line data, so texts precede lines
	/// in the list.
	/// </summary>
	private void ButtonCreateIssue_ClickHandler()
	{
		if (OnCreateIssue != null)
		{
			List<IRawData> rawData = new List<IRawData>();

			foreach (MPMeasurement markup in markups)
			{
				markup.AddTextsRawDataToList(rawData);
			}

			foreach (MPMeasurement markup in markups)
			{
				markup.AddLinesRawDataToList(rawData);
			}

			OnCreateIssue(rawData);
		}
	}

	private OpenedMeasurementShape OpenedMeasurementGetter(Vector2 pos)
	{
		// Each shape getter starts with two vertices at the same point and shares the current
		// distance calculator.
		return new OpenedMeasurementShape(widthPoints:widthPoints, vertices: new[] { pos, pos }, mupView: markupsShapeDrawer.MarkupViewDecorator, calculator: distanceCalculator, uidata: markupsShapeDrawer.GetAuxData());
	}

	private AreaMeasurementShape AreaMeasurementGetter(Vector2 pos)
	{
		return new AreaMeasurementShape(widthPoints:widthPoints, vertices: new[] { pos, pos }, mupView: markupsShapeDrawer.MarkupViewDecorator, calculator: distanceCalculator, uidata: markupsShapeDrawer.GetAuxData());
	}

	private ClosedMeasurementShape ClosedMeasurementGetter(Vector2 pos)
	{
		return new ClosedMeasurementShape(widthPoints:widthPoints, vertices: new[] { pos, pos }, mupView: markupsShapeDrawer.MarkupViewDecorator, calculator: distanceCalculator, uidata: markupsShapeDrawer.GetAuxData());
	}

	private LineMeasurementShape LineMeasurementGetter(Vector2 pos)
	{
		return new LineMeasurementShape(widthPoints:widthPoints, vertices: new[] { pos, pos }, mupView: markupsShapeDrawer.MarkupViewDecorator, calculator: distanceCalculator, uidata: markupsShapeDrawer.GetAuxData());
	}

	private AngleMeasurementShape AngleMeasurementGetter(Vector2 pos)
	{
		return new AngleMeasurementShape(widthPoints:widthPoints, vertices: new[] { pos, pos }, mupView: markupsShapeDrawer.MarkupViewDecorator, calculator: distanceCalculator, uidata: markupsShapeDrawer.GetAuxData());
	}

	/// <summary>
	/// Adds the markup to the drawer only; the Context spawn methods also add it to markups.
	/// </summary>
	private MPMeasurement SpawnMarkup(Vector2 pos, Func<Vector2, MeasurementShape> shapeGetter)
	{
		MPMeasurement markup = new MPMeasurement(shapeGetter(pos), markupsShapeDrawer.GetAuxData());
		markupsShapeDrawer.AddMarkup(markup);

		return markup;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		currentMode?.Drag(mouseFrom, delta);
	}

	public void FinishDrag()
	{
		// The mode finishes first, then the shared drag component.
		currentMode.FinishDrag();
		dragComponent.FinishDrag();
	}

	public bool Wheel(Vector2 center, float value)
	{
		return false;
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return false;
	}

	private void EnterDefaultMode(MPMeasurement selectShape = null)
	{
		// Passes false, so default mode is never remembered as a creation mode.
		ChangeCurrentMode(() => DefaultModeGetter(selectShape), false);
	}

	private DefaultMode DefaultModeGetter(MPMeasurement selectShape)
	{
		return new DefaultMode(GetContext(), selectShape);
	}

	/// <summary>
	/// Builds a new struct on each call; it holds references, so every copy sees the same live
	/// component.
	/// </summary>
	private Context GetContext()
	{
		return new Context(this, markupsShapeDrawer, modesToolbar, inspector);
	}

	private void EnterCreateRulerMode()
	{
		ChangeCurrentMode(CreateRulerModeGetter);
	}

	private CreatingRulerMode CreateRulerModeGetter()
	{
		CreatingRulerMode mode = new CreatingRulerMode(GetContext());
		// Finishing a ruler returns to default mode with nothing selected.
		mode.OnEndCreating += () => { EnterDefaultMode(null); };
			
		return mode;
	}

	private void EnterCreateAngleMode()
	{
		ChangeCurrentMode(CreateAngleModeGetter);
	}

	private CreatingAngleMeasurementMode CreateAngleModeGetter()
	{
		CreatingAngleMeasurementMode mode = new CreatingAngleMeasurementMode(GetContext());
		mode.OnEndCreating += () => { EnterDefaultMode(null); };

		return mode;
	}
	private void EnterCreateAreaMode()
	{
		ChangeCurrentMode(CreateAreaModeGetter);
	}

	private CreatingAreaMode CreateAreaModeGetter()
	{
		CreatingAreaMode mode = new CreatingAreaMode(GetContext());
		mode.OnEndCreating += () => { EnterDefaultMode(null); };

		return mode;
	}

	private void EnterCreatePolylineMode()
	{
		ChangeCurrentMode(CreatePolylineModeGetter);
	}

	private CreatingPolylineMode CreatePolylineModeGetter()
	{
		CreatingPolylineMode mode = new CreatingPolylineMode(GetContext());
		mode.OnEndCreating += () => { EnterDefaultMode(null); };

		return mode;
	}

	private void EnterCalibrationMode(CalibrationMode.eOpenType openType)
	{
		ChangeCurrentMode(() => CalibrationModeGetter(openType), false);
	}

	private CalibrationMode CalibrationModeGetter(CalibrationMode.eOpenType openType)
	{
		// The mode gets the live customViewports list, which ChangeDocumentsHandler rebuilds when
		// the sheet changes.
		CalibrationMode mode = new CalibrationMode(customViewports, sheetSize, GetContext(), openType);
		mode.OnCloseClick += () => { EnterDefaultMode(); };
		mode.OnSaveUserViewportsToCurrentSheetRequested += CalibrationMode_OnSaveUserViewportRequestHandler;

		return mode;
	}

	private void CalibrationMode_OnSaveUserViewportRequestHandler(List<SUserViewPort> viewports)
	{
		// A sheet without stored data gets a new record from its name and UUID before the
		// viewports are assigned and handed to listeners.
		SSheet sheet = sheetDoc.sheet;
		if (sheet == null)
		{
			sheet = SSheet.Create(sheetDoc.Name(), sheetDoc.UUID);
		}

		sheet.userViewports = viewports;
		OnSaveCurrentSheetRequested?.Invoke(sheet);
	}

	private bool IsChangingState = false;
	/// <summary>
	/// Closes the old mode before building the new one. Reentry is only logged; the change still
	/// proceeds. The ctrl tip shows in standalone when leaving default mode for the same creation
	/// mode the user last picked. Example: the user picks ruler, finishes, then picks ruler again.
	/// </summary>
	private void ChangeCurrentMode(Func<IMode> modeGetter, bool canSaveAsLastCreationMode = true)
	{
		if (IsChangingState)
		{
			Debug.LogError("Change ISectionMode recursive");
		}
		IsChangingState = true;

		bool isBeingToggle = currentMode is DefaultMode;

		if (currentMode != null)
		{
			currentMode.Close();
		}
		
		currentMode = modeGetter();

		bool needShowTooltip = isBeingToggle && modeGetter == lastCreationModeGetter && !lastModeSetupByApp && canSaveAsLastCreationMode;
		if (GlobalObservers.Is_Standalone.Value && needShowTooltip)
		{
             ctrlTipNotification.ShowIfNotRemembered();
		}

		// Cleared before Activate, so a mode that switches modes while activating does not trigger
		// the recursion log.
		IsChangingState = false;

		currentMode.Activate();

		// Only creation modes are remembered, and doing so marks the mode as user-chosen.
		if (currentMode is MeasureCreationMode)
		{
			lastCreationModeGetter = modeGetter;
			lastModeSetupByApp = false;
		}
	}

	/// <summary>
	/// V or Space returns to default mode; the same key list supplies the toolbar tooltip.
	/// </summary>
	private void InitHotkeys()
	{
		triggers = new List<input2.TriggerData>();

		input2.TriggerData hotKeyForDefaultMode = new input2.TriggerData(
			"Enter to default mode",
			() => { EnterDefaultMode(); },
			new[] { new input2.HotKeyConfig(KeyCode.V), new input2.HotKeyConfig(KeyCode.Space)}
			);

		modesToolbar.AddHotKeyTooltip(ModesToolbar.eModeType.DEFAULT, hotKeyForDefaultMode.GetHotKeysTooltip());

		triggers.Add(hotKeyForDefaultMode);
	}

	/// <summary>
	/// An active ctrl tip takes all input exclusively. The inspector does not: after it, the mode
	/// and the hotkey triggers still receive the same input.
	/// </summary>
	public void Consume(input2.IReusableData inputData)
	{
		if (ctrlTipNotification.IsActive)
		{
			ctrlTipNotification.Consume(inputData);
			return;
		}

		if (inspector.IsActive)
		{
			inspector.Consume(inputData);
		}
			
		currentMode.Consume(inputData);

		input2.Strategy.Consume(inputData, triggers);
	}
	//input2
	public void Fill(input2.Input2Log log)
	{
		log.Add("Measurements");
	}
	//input2

	public struct Context
	{
		/// <summary>
		/// Resolved on every access instead of stored in the struct.
		/// </summary>
		public ViewportListController ViewportList => LSingleton<ViewportListController>.Instance;

		public MeasurementInspector Inspector;
		public SheetMeasurement SheetMeasurement;
		public MeasurementMarkupShapeDrawer ShapeDrawer;
		public ModesToolbar ModesToolbar;

		/// <summary>
		/// These read the component's fields at call time, so a Context built earlier still sees
		/// the current selection, snapping and sheet.
		/// </summary>
		public MarkupDragComponent<MeasurementMarkupShapeDrawer, IEditableMarkup> DragComponent { get { return SheetMeasurement.dragComponent; } }
		public HoverCursorComponent<MeasurementMarkupShapeDrawer, IEditableMarkup> HoverComponent { get { return SheetMeasurement.hoverComponent; } }

		public MPMeasurement SelectedMarkup { get { return SheetMeasurement.selectedMarkup; } }
		public SheetRulerSnapping Snapping { get { return SheetMeasurement.snapping; } }
		public Sheet CurrentSheet { get { return SheetMeasurement.sheetDoc; } }

		public bool IsPDFView { get { return SheetMeasurement.pdfView != null; } }
		public bool IsIpadSnapEnabled { get { return SheetMeasurement.toolbarDefaultMode.IPadSnappingValue; } }

		public IGetEventedProperty<bool> CanEditCurrentDocument { get {return SheetMeasurement.canEditCurrentDoc;} }
		public float WidthPoints { get { return SheetMeasurement.widthPoints; } }
		/// <summary>
		/// Without a drawer it logs and falls back to 1000.
		/// </summary>
		public float PixelWidth
		{
			get
			{
				if (ShapeDrawer != null)
				{
					return ShapeDrawer.rectWidth;
				}
				else
				{
					Debug.LogError("currentLayer value null");
					return 1000;
				}
			}
		}

		/// <summary>
		/// Always false on tablets, regardless of the shift keys.
		/// </summary>
		public bool IsShiftSnapping => !GlobalObservers.Is_Tablet.Value && InputHelper.IsAnyShiftPressed;

		public Context(SheetMeasurement sheetMeasurement, MeasurementMarkupShapeDrawer shapeDrawer, ModesToolbar modesToolbar, MeasurementInspector inspector)
		{
			Inspector = inspector;
			this.ShapeDrawer = shapeDrawer;
			this.ModesToolbar = modesToolbar;
			SheetMeasurement = sheetMeasurement;
		}

		public bool IsFingerTouch()
		{
			return InputHelper.IsCurrentFingerTouch;
		}

		/// <summary>
		/// Applies iPad 45° snapping, then shift 15° snapping, which overrides it, then line
		/// snapping. After an angle snap, line snapping keeps the snapped direction from
		/// relativeTo. With canCallSnapByAngle false, only plain line snapping runs.
		/// </summary>
		public Vector2 GetSnappedPoint(Vector2 targetPoint, Vector2 relativeTo, bool isShift = false, bool canCallSnapByAngle = true)
		{
			Vector2 pointAfterShift = targetPoint;
			bool wasSnapByAngle = false;
			
			if (canCallSnapByAngle)
			{
				if (IsIpadSnapEnabled)
				{
					wasSnapByAngle = TryTableAngleSnap(targetPoint, relativeTo, out pointAfterShift);
				}

				if (isShift)
				{
					wasSnapByAngle = true;
					pointAfterShift = TryShiftSnap(targetPoint, relativeTo);
				}
			}

			targetPoint = SnapToLines(pointAfterShift, relativeTo, wasSnapByAngle);

			return targetPoint;
		}

		private bool TryTableAngleSnap(Vector2 targetPoint, Vector2 relativePoint, out Vector2 result)
		{
			const int direction = 45;
			Vector2 direct = targetPoint - relativePoint;

			direct = aux.MarkupHelper.Math2d.GetSnap(direct, direction, 5f);
			result = relativePoint + direct;
			
			// True only when GetSnap changed the direction, so an unchanged vector leaves line
			// snapping in its plain mode.
			return direct != targetPoint - relativePoint;
		}

		private Vector2 TryShiftSnap(Vector2 targetPoint, Vector2 relativePoint)
		{
			// The caller always treats the result as angle-snapped, even if the vector is
			// unchanged.
			const int direction = 15;
			var v = targetPoint - relativePoint;
			v = aux.MarkupHelper.Math2d.GetSnap(v, direction, direction + 1);
			return relativePoint + v;
		}

		/// <summary>
		/// Without snapping the point is returned unchanged and the indicator is untouched. Shift
		/// mode snaps along the target-minus-relative direction. Only plain snapping can report an
		/// intersection, which changes the indicator style.
		/// </summary>
		public Vector2 SnapToLines(Vector2 targetPoint, Vector2 relativePoint = default(Vector2), bool isShift = false)
		{
			if (Snapping != null)
			{
				Vector2 snap;
				bool isSnapped = false;
				bool isIntersectionTypeSnap = false;

				if (isShift)
				{
					Vector2 direct = targetPoint - relativePoint;
					isSnapped = Snapping.ShiftSnap(targetPoint, direct, out snap);
				}
				else
				{
					isSnapped = Snapping.Snap(targetPoint, out snap, out isIntersectionTypeSnap);
				}

				if (isSnapped)
				{
					targetPoint = snap;
					DrawSnap(targetPoint, isIntersectionTypeSnap);
				}
				else
				{
					HideSnap();
				}
			}

			return targetPoint;
		}

		public void SelectMP(MPMeasurement mp)
		{
			SheetMeasurement.SelectMP(mp);
		}

		/// <summary>
		/// Switches to default mode with mp selected and removes any visible snap indicator.
		/// </summary>
		public void SelectMPAndEnterToDefaultMode(MPMeasurement mp)
		{
			SheetMeasurement.EnterDefaultMode(mp);
			HideSnap();
		}

		public void DrawSnap(Vector2 point, bool isIntersectionType)
		{
			SheetMeasurement.DrawSnapping(point, isIntersectionType);
		}

		public void HideSnap()
		{
			SheetMeasurement.ToggleSnappingShapeOff();
		}

		/// <summary>
		/// Each spawn method adds the markup to the drawer and to the tracked list, so it takes
		/// part in label rebuilds and issue creation; RemoveMarkup undoes both.
		/// </summary>
		public MPMeasurement SpawnClosedMPAtLocalPoint(Vector2 point)
		{
			MPMeasurement markup = SheetMeasurement.SpawnMarkup(point, SheetMeasurement.ClosedMeasurementGetter);
			SheetMeasurement.markups.Add(markup);

			return markup;
		}

		public MPMeasurement SpawnAreaMPAtLocalPoint(Vector2 point)
		{
			MPMeasurement markup = SheetMeasurement.SpawnMarkup(point, SheetMeasurement.AreaMeasurementGetter);
			SheetMeasurement.markups.Add(markup);

			return markup;
		}

		public MPMeasurement SpawnOpenedMPAtLocalPoint(Vector2 point)
		{
			MPMeasurement markup = SheetMeasurement.SpawnMarkup(point, SheetMeasurement.OpenedMeasurementGetter);
			SheetMeasurement.markups.Add(markup);

			return markup;
		}
		public MPMeasurement SpawnLineMPAtLocalPoint(Vector2 point)
		{
			MPMeasurement markup = SheetMeasurement.SpawnMarkup(point, SheetMeasurement.LineMeasurementGetter);
			SheetMeasurement.markups.Add(markup);

			return markup;
		}

		public MPMeasurement SpawnAngleMPAtLocalPoint(Vector2 point)
		{
			MPMeasurement markup = SheetMeasurement.SpawnMarkup(point, SheetMeasurement.AngleMeasurementGetter);
			SheetMeasurement.markups.Add(markup);

			return markup;
		}

		public void RemoveMarkup(MPMeasurement mp)
		{
			ShapeDrawer.RemoveMarkup(mp);
			SheetMeasurement.markups.Remove(mp);
		}

		/// <summary>
		/// Passes false, so re-entering this way never shows the ctrl tip.
		/// </summary>
		public void EnterToLastCreatingMode()
		{
			SheetMeasurement.ChangeCurrentMode(SheetMeasurement.lastCreationModeGetter, false);
		}

		/// <summary>
		/// The drag that triggered the switch is handed on, so creation starts from it at once.
		/// </summary>
		public void EnterToLastCreatingModeByDrag(Vector2 mouse, Vector2 delta)
		{
			SheetMeasurement.ChangeCurrentMode(SheetMeasurement.lastCreationModeGetter, false);
			if (SheetMeasurement.currentMode is MeasureCreationMode mode)
			{
				mode.EnterToCreationSubmodeByDragStart(mouse, delta);
			}
		}

		public void EnterToLastCreatingModeByClick(Vector2 mouse)
		{
			SheetMeasurement.ChangeCurrentMode(SheetMeasurement.lastCreationModeGetter, false);
			if (SheetMeasurement.currentMode is MeasureCreationMode mode)
			{
				mode.EnterToCreationSubmodeByClick(mouse);
			}
		}

		public void EnterToDefaultMode()
		{
			SheetMeasurement.EnterDefaultMode();
		}

		public Vector2 UIMousePosToLocal(Vector2 mouse)
		{
			return ShapeDrawer.TransformPointToLocal(mouse);
		}

		public void AddDeltaPosToDocView(Vector2 delta)
		{
			SheetMeasurement.pdfView?.AddDeltaPosition(delta);
		}
		
		public void TryToRefreshDocRender()
		{
			SheetMeasurement.TryToRefreshDocRender();
		}

		public void ForceRefreshDocRender()
		{
			SheetMeasurement.ForceRefreshDocRender();
		}

		/// <summary>
		/// Scrolls the document when the pointer is near a screen border. x is negated and the
		/// speed is 150 per second; with deltaTime 0.02 the step is 3. Returns the applied delta,
		/// or zero when nothing scrolled.
		/// </summary>
		public Vector2 TryScrollOnBorder(Vector2 mouseUIPos)
		{
			Vector2 dir = SheetMeasurement.scrollOnBorderHelper.GetDir(aux.UnityHelpers.AdoptUIToScreen(mouseUIPos));
			if (dir != Vector2.zero)
			{
				dir.x = -dir.x;
				float speed = 150f * Time.deltaTime;
				dir *= speed;
				AddDeltaPosToDocView(dir);
				TryToRefreshDocRender();
			}
			return dir;
		}

		public void HideInspector()
		{
			SheetMeasurement.inspector.SetIsVisible(false);
		}

		public void ShowInspector()
		{
			SheetMeasurement.inspector.SetIsVisible(true);
		}

		public void EnterToToolbarCreateViewportMode(bool inputFieldEnabled)
		{
			SheetMeasurement.EnterToToolbarCreateViewportMode(inputFieldEnabled);
		}

		public void EnterToToolbarDefaultMode()
		{
			SheetMeasurement.EnterToToolbarDefaultMode();
		}

		public void HideAllMarkups()
		{
			this.ShapeDrawer.HideAllMarkups();
		}

		public void ShowAllHiddenMarkups()
		{
			this.ShapeDrawer.ShowHiddenMarkups();
		}

		/// <summary>
		/// A selected viewport gets full opacity, an unselected one none; viewports without a drawn
		/// rectangle are ignored.
		/// </summary>
		public void SetIsViewportSelected(CustomViewport vp, bool value)
		{
			if(SheetMeasurement.customViewportsMarkups.ContainsKey(vp))
			{
				SheetMeasurement.customViewportsMarkups[vp].eOpacity = value ? OpacityTypeEnum.Opacity100 : OpacityTypeEnum.None;
			}
		}
	}


	/// <summary>
	/// Value is false when there is no current sheet; otherwise it reflects the sheet's
	/// EDIT_VIEWPORTS right. It is recomputed when permissions change and when the owner reports a
	/// document change.
	/// </summary>
	public class CanEditCurrentDocument : EventedProperty<bool>
	{
		private Func<Sheet> currentDocGetter;

		public CanEditCurrentDocument(Func<Sheet> currentDocGetter)
		{
			Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;

			this.currentDocGetter = currentDocGetter;
		}

		public void OnDocumentChangeHandler()
		{
			Refresh();
		}

		private void Refresh()
		{
			Sheet selectedDoc = currentDocGetter?.Invoke();

			if (selectedDoc == null)
			{
				Value = false;
				return;
			}

			Value = selectedDoc.HasActionRights(SheetsHelper.eSheetActions.EDIT_VIEWPORTS);
		}
	}
}
