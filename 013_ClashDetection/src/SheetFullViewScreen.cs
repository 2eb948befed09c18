/*
 * Hosts the full-screen 2D sheet view and routes toolbar actions, markups and overlay layers onto
 * the sheet that is currently loaded. Awake builds a main presenter and a compare presenter under
 * one parent. It also initializes the overlay layers held by the shared SheetFullView5 singleton,
 * registers gesture blockers and subscribes to the markup transparency setting. Outside callers
 * wire toolbar buttons through the Init and Connect methods, which CallIfStarted holds back until
 * Start has run. Markups are drawn on an opaque layer and a transparent layer; the transparent
 * layer's opacity comes from the settings percentage and can be faded in by a coroutine. The
 * Toggle and SetImageRect methods push the sheet's document rect to each overlay layer so the
 * overlays stay aligned with the sheet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using embedded_viewer;
using static embedded_viewer.DependentUI;
using iGUI;
using markup;
using ui.common;
using UnityEngine;
using ralveto;
using GalnotroNs;
#pragma warning disable

public class SheetFullViewScreen : ui.common.Screen, ISheetViewTest
{
	/// <summary>
	/// Describes one import button: InitImport enables it only while both visible and interactable
	/// are true, and binds clickAction to it.
	/// </summary>
	public struct BtnPropConfig
	{
		public IGetEventedProperty<bool> visible;

		public IGetEventedProperty<bool> interactable;

		public Action clickAction;

		public BtnPropConfig(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, Action clickAction)
		{
			this.visible = visible;
			this.interactable = interactable;
			this.clickAction = clickAction;
		}
	}

	[SerializeField]
	public GestureSystem gestureSystem;

	[SerializeField]
	public Area backToGallery;

	[SerializeField]
	public Element positionOn3d;

	[SerializeField]
	public Element cde_disconnectFromDocs;

	[SerializeField]
	public Element cde_refresh;

	[SerializeField]
	private Element cde_goToGallery;

	[SerializeField]
	public Element jumpTo3d;

	[SerializeField]
	public Element measurement2d;

	[SerializeField]
	private Element exportPDFButton;

	[SerializeField]
	public Element zoomIn;

	[SerializeField]
	public Element fitToScreen;

	[SerializeField]
	public Element zoomOut;

	[SerializeField]
	public Element title;

	[SerializeField]
	public Element next;

	[SerializeField]
	public Element prev;

	[SerializeField]
	public Element back;

	[SerializeField]
	public Element forward;

	[SerializeField]
	public ToggleButton2 compareSheet;

	[SerializeField]
	public ToggleButton toggleIssues;

	[SerializeField]
	public AddMarkerButton addMarker;

	[SerializeField]
	public AddMarkerButton stampsBtn;

	[SerializeField]
	public List<iGUIElement> toggleOnScreenShot;

	[SerializeField]
	private Area updateGroup;

	[SerializeField]
	private Element updateByFileButton;

	[SerializeField]
	private Element updateByDocumentButton;

	/// <summary>
	/// Taken from the SheetFullView5 singleton in Awake; the layer properties below and the
	/// Minimized setter read it, so they work only after Awake.
	/// </summary>
	[NonSerialized]
	private SheetFullView5 sheetView5;

	[SerializeField]
	public iGUIElement offlinePanel;

	[SerializeField]
	public OfflineLayoutIGUI offlineLayout;

	[SerializeField]
	public GUIGesturesHandler guiBlockers;

	[SerializeField]
	public GUIGesturesHandler5 guiBlockers5;

	[SerializeField]
	public iGUIElement standartTopBars;

	[SerializeField]
	public iGUIElement toolbar2;

	[SerializeField]
	public MarkerFullscreenToolbar fullscreenToolbar;

	[SerializeField]
	public MarkerSnapshotPreview markerLargePreview;

	[SerializeField]
	private SheetJumpTo3DUI jumpTo3dUI;

	[SerializeField]
	private CreateSheetPortUI createPortUI;

	[NonSerialized]
	public ui6.StampsMode2D stampsUI;

	[SerializeField]
	public AlignToCompareUI alignToCompareUI;

	public MainBottomToolbar.Connection toolbarConnection = new MainBottomToolbar.Connection();

	/// <summary>
	/// Update sets this back to true every frame; a caller can set it to false to stop
	/// MoveSheetToMarkerPos from moving the sheet until the next Update.
	/// </summary>
	[NonSerialized]
	public bool moveSheetOnMarkerSelect = true;

	[SerializeField]
	public Element editMarkup;

	[SerializeField]
	private MyLayoutElement editMarkupLayoutElement;

	private MarkupsTransparencySliderLogic markupsTransparencySlider;

	/// <summary>
	/// Drives the regular sheet; currentSheetView and double-click forwarding come from it.
	/// </summary>
	public AnySheetPresenter presenter { get; private set; }

	/// <summary>
	/// Second presenter, used for sheet comparison; its view is a sibling of the main presenter's
	/// view, and HandleCompareOrderChange reorders the two.
	/// </summary>
	public AnySheetPresenter comparePresenter { get; private set; }

	private AnySheetPresenterUI comparePresenterView;

	/// <summary>
	/// Null until a sheet is loaded, which is what IsLoaded reports; most methods below check it
	/// before use.
	/// </summary>
	private ISheetView currentSheetView => presenter.sheetView;

	private IGUIConnection.IconBtnPresenter cde_goToGalleryPS;

	private IGUIConnection.IconBtnPresenter cde_refreshPS;

	private IGUIConnection.IconBtnPresenter cde_disconnectFromDocsPS;

	private IGUIConnection.IconBtnPresenter updateGroupPS;

	private IGUIConnection.IconBtnPresenter updateByFileButtonPS;

	private IGUIConnection.IconBtnPresenter exportPDFButtonPS;

	private IGUIConnection.IconBtnPresenter updateByDocumentButtonPS;

	private IGUIConnection.VisibilityPresenter offlinePS;

	/// <summary>
	/// Handle of the running opacity fade; it is cleared when the fade ends or by
	/// StopTransparencyAnimation.
	/// </summary>
	private Coroutine animationCoroutine;

	/// <summary>
	/// Set by SetSecondToolbarEnabled and combined with the offline flag, so the offline panel only
	/// shows while the second toolbar is enabled.
	/// </summary>
	private EventedProperty<bool> secondToolbarEnabled;

	/// <summary>
	/// Set to true in Start; CallIfStarted queues actions while this is false.
	/// </summary>
	private bool started;

	private IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;

	private Markers2 markers2 => Singleton<Markers2>.Instance;

	private GUIMarkers guiMarkers => IssueTrackerScreen.guiMarkers;

	private GUIMarkersList markersList => IssueTrackerScreen.markersList;

	private ToggleIssueModes issueModes => IssueTrackerScreen.issueModes;

	private settings.Paramerters settings => Singleton<SettingsService>.Instance.CurrentSettings;

	public event Action OnCurrentViewDoubleClick;

	public IGestureHandler sheethandler => currentSheetView;

	public ISheetView GetView()
	{
		return currentSheetView;
	}

	public bool IsLoaded => currentSheetView != null;

	public override bool Minimized
	{
		get
		{
			return base.Minimized;
		}
		set
		{
			// Disables the sheet canvas while the screen is minimized and re-enables it when
			// restored.
			sheetView5.canvas.enabled = !value;
			base.Minimized = value;
		}
	}

	public SheetIssuePins issuePins => sheetView5.issuePins;

	public OverlayTo3DButtons overlayButtons => sheetView5.overlayButtons;

	public Sheet2SheetLinks sheet2sheetLinks => sheetView5.sheet2sheetLinks;

	public FTSTextMarkups ftsTextMarkups => sheetView5.ftsTextMarkups;

	public MarkupShapeDrawer5 markupsOpaqueView5 => sheetView5.markupsOpaqueView5;

	public MarkupShapeDrawer5 markupsTransparentView5 => sheetView5.markupsTransparentView5;

	public SelectSheetAndRevisionUI selectSheetAndRevisionUI => sheetView5.selectSheetAndRevisionUI;

	public SheetCompareControlsUI compareControlsUI => sheetView5.sheetCompareControlsUI;

	public SheetMeasurement measurementManger => sheetView5.sheetMeasurement;

	public CreateSheetPortManager createSheetPortManager => sheetView5.createSheetPortManager;

	public SheetJumpTo3D jumpTo3dManager => sheetView5.jumpTo3dManager;

	protected override void Awake()
	{
		base.Awake();
		// The button presenters are created here, so they exist before Start runs any connection
		// that was queued through CallIfStarted.
		secondToolbarEnabled = new EventedProperty<bool>(true);
		cde_goToGalleryPS = new IGUIConnection.IconBtnPresenter(cde_goToGallery);
		cde_refreshPS = new IGUIConnection.IconBtnPresenter(cde_refresh);
		cde_disconnectFromDocsPS = new IGUIConnection.IconBtnPresenter(cde_disconnectFromDocs);
		updateGroupPS = new IGUIConnection.IconBtnPresenter(updateGroup);
		updateByFileButtonPS = new IGUIConnection.IconBtnPresenter(updateByFileButton);
		exportPDFButtonPS = new IGUIConnection.IconBtnPresenter(exportPDFButton);
		updateByDocumentButtonPS = new IGUIConnection.IconBtnPresenter(updateByDocumentButton);
		sheetView5 = Singleton<SheetFullView5>.Instance;
		sheetView5.selectSheetAndRevisionUI.Init();
		offlinePS = new IGUIConnection.VisibilityPresenter(offlinePanel);
		// The compare view is instantiated first and the main view second, both under the same
		// parent; the check below assumes they are that parent's only two children.
		comparePresenterView = Instantiate(sheetView5.sheetPresenterPrefab, sheetView5.sheetPresenterParent);
		comparePresenterView.name += " Sheet Compare";
		// The compare presenter turns off its own compare and halftone modes, while the main
		// presenter below turns both on.
		comparePresenter = new AnySheetPresenter(comparePresenterView, VectorDocumentProcessor.DocumentTextureType.Compare, canUseCompare: false, canUseHalftone: false);
		AnySheetPresenterUI anySheetPresenterUI = Instantiate(sheetView5.sheetPresenterPrefab, sheetView5.sheetPresenterParent);
		presenter = new AnySheetPresenter(anySheetPresenterUI, VectorDocumentProcessor.DocumentTextureType.Default, canUseCompare: true, canUseHalftone: true);
		// HandleCompareOrderChange uses sibling indexes 0 and 1, so it only layers the two views
		// correctly when they share one parent that has exactly two children.
		if (comparePresenterView.transform.parent != anySheetPresenterUI.transform.parent || comparePresenterView.transform.parent.childCount != 2)
		{
			Debug.LogError("something changed in sheet compare-regular hierarchy, comparison relies on siblings indexes, make sure it is working");
		}
		stampsUI = Singleton<ui6.StampsMode2D>.Instance;
		// Throws here if the shared view has no canvas, before any layer is initialized.
		if (sheetView5.canvas == null)
		{
			throw new NullReferenceException("sheet views == null");
		}
		// Port creation, jump-to-3D, sheet links and opaque markups use the Default texture type;
		// text markups and transparent markups use Auxillary.
		createSheetPortManager.Init(MarkupsViewDecorator.TextureType.Default, createPortUI);
		jumpTo3dManager.Init(MarkupsViewDecorator.TextureType.Default, jumpTo3dUI);
		sheet2sheetLinks.Init(MarkupsViewDecorator.TextureType.Default);
		ftsTextMarkups.Init(MarkupsViewDecorator.TextureType.Auxillary);
		markupsOpaqueView5.Init(MarkupsViewDecorator.TextureType.Default);
		markupsTransparentView5.Init(MarkupsViewDecorator.TextureType.Auxillary);
		// Toolbar areas are added as blockers so that touches on them do not reach the sheet; null
		// entries are logged and skipped.
		foreach (iGUIElement gestureBlocker in Singleton<SuperTopToolbar>.Instance.gestureBlockers)
		{
			if (gestureBlocker != null)
			{
				guiBlockers.runtimeblockContainers.Add(gestureBlocker);
			}
			else
			{
				Debug.LogError("one of supertop toolbar blockers is null");
			}
		}
		foreach (iGUIElement gestureBlocker2 in Singleton<MainBottomToolbar>.Instance.gestureBlockers)
		{
			if (gestureBlocker2 != null)
			{
				guiBlockers.runtimeblockContainers.Add(gestureBlocker2);
			}
			else
			{
				Debug.LogError("one of MainBottomToolbar toolbar blockers is null");
			}
		}
		// The sheet and revision selector and the compare controls also block sheet gestures.
		guiBlockers5.AddBlocker(sheetView5.selectSheetAndRevisionUI.areaRect);
		guiBlockers5.AddBlocker(sheetView5.sheetCompareControlsUI.areaRect);
		// The slider logic reads and writes the transparency setting and subscribes to its changes
		// through these three delegates.
		markupsTransparencySlider = new MarkupsTransparencySliderLogic(() => settings.OtherMarkupsTransparency, delegate(float val)
		{
			settings.OtherMarkupsTransparency = val;
		}, delegate(Action<float> act)
		{
			settings.OnOtherMarkupsTransparencyChanged += act;
		});
		// Applies the current value once before subscribing, so the transparent layer matches the
		// settings before any change event fires.
		Settings_OnOtherMarkupsTransparencyChanged(settings.OtherMarkupsTransparency);
		settings.OnOtherMarkupsTransparencyChanged += Settings_OnOtherMarkupsTransparencyChanged;
		// The large snapshot preview ignores gestures that land on the issue tracker, this
		// screen's blockers or a message box.
		markerLargePreview.SetGuiBliockers(new List<IGestureHandler> { issueTracker.guiGestureBlocker, guiBlockers, IGUIMessageGestureBlocker.Instance });
		// positionOn3d is enabled only while the app is standalone and the loaded project has a
		// scene.
		TypeHelper.SetHandlerAndRefresh(new AllTrueProps(GlobalObservers.Is_Standalone, GlobalObservers.isLoadedProjectHasScene), delegate(bool value)
		{
			positionOn3d.setEnabled(value);
		});
		presenter.OnDoubleClick += HandleDoubleClick;
	}

	public void SetMarkupsControlForSheetView(ISheetPositionReciever control)
	{
		presenter.AddPositionReciever(control);
	}

	/// <summary>
	/// Hiding both removes the element from layout and disables it; showing only restores layout
	/// and leaves the enabled state as it was.
	/// </summary>
	public void ToggleEditMarkupVisibe(bool visible)
	{
		editMarkupLayoutElement.IgnoreLayout = !visible;
		if (editMarkupLayoutElement.IgnoreLayout)
		{
			editMarkupLayoutElement.element.setEnabled(enabled: false);
		}
	}

	/// <summary>
	/// Any settings change cancels a running fade, so the fade's last step cannot overwrite the new
	/// opacity.
	/// </summary>
	private void Settings_OnOtherMarkupsTransparencyChanged(float transparency)
	{
		StopTransparencyAnimation();
		markupsTransparentView5.SetMarkupsOpacity(AplhaToOpacity(transparency));
	}

	private void StopTransparencyAnimation()
	{
		if (animationCoroutine != null)
		{
			StopCoroutine(animationCoroutine);
			animationCoroutine = null;
		}
	}

	/// <summary>
	/// With two siblings, index 1 places the compare view after the main view, and index 0 places
	/// it before.
	/// </summary>
	public void HandleCompareOrderChange(bool compareToFront)
	{
		comparePresenterView.transform.SetSiblingIndex(compareToFront ? 1 : 0);
	}

	/// <summary>
	/// Sets opacity to 0 and waits 0.4 s, then eases from fromOpacity to toOpacity over 0.2 s. The
	/// factor 1 - sqrt(timeLeft / 0.2) gives 0 at the start and 0.5 when timeLeft is 0.05.
	/// </summary>
	private IEnumerator AnimateMarkupsOpacity(float fromOpacity, float toOpacity)
	{
		float hidingTime = 0.4f;
		float animtime = 0.2f;
		float maxNotAnimatingDelay = 1f;
		markupsTransparentView5.SetMarkupsOpacity(0f);
		yield return new WaitForSeconds(hidingTime);
		float time = animtime;
		float timeLeft = time;
		float maxNotAnimationTimeLeft = maxNotAnimatingDelay;
		// While the sheet is moving, timeLeft does not decrease, which pauses the fade. Moving
		// time counts against a 1 s budget; once it is used up, the fade continues even if
		// IsMoving stays true.
		while (timeLeft > 0f)
		{
			float opacity = fromOpacity + (toOpacity - fromOpacity) * (1f - Mathf.Sqrt(timeLeft / time));
			markupsTransparentView5.SetMarkupsOpacity(opacity);
			if (currentSheetView != null && currentSheetView.IsMoving && maxNotAnimationTimeLeft > 0f)
			{
				maxNotAnimationTimeLeft -= Time.deltaTime;
				if (maxNotAnimationTimeLeft <= 0f)
				{
					Debug.LogError("sheet moving too long, probably IsMoving variable stuck");
				}
			}
			else
			{
				timeLeft -= Time.deltaTime;
			}
			yield return null;
		}
		// Sets the exact target at the end, because the last loop step stops short of a factor of
		// 1.
		markupsTransparentView5.SetMarkupsOpacity(toOpacity);
		animationCoroutine = null;
	}

	/// <summary>
	/// Turns the setting's transparency percentage into opacity: 30 gives 0.7, 0 gives 1 and 100
	/// gives 0. There is no clamping, so 150 gives -0.5.
	/// </summary>
	private static float AplhaToOpacity(float alpha)
	{
		return 1f - alpha / 100f;
	}

	public void ConnectGoToCdeGallery(IIconButtonConnection connection)
	{
		CallIfStarted(delegate
		{
			cde_goToGalleryPS.Connect(connection);
		});
	}

	/// <summary>
	/// Each update button is enabled only when its visible and interactable properties are both
	/// true. The update group shows when either button qualifies and has no click action of its
	/// own.
	/// </summary>
	public void InitImport(BtnPropConfig fileConfig, BtnPropConfig docConfig)
	{
		AllTrueProps allTrueProps = new AllTrueProps(fileConfig.visible, fileConfig.interactable);
		AllTrueProps allTrueProps2 = new AllTrueProps(docConfig.visible, docConfig.interactable);
		IconButtonConnection connctionFile = new IconButtonConnection(TypeHelper.TRUE_PROP, allTrueProps, fileConfig.clickAction);
		IconButtonConnection connctionDoc = new IconButtonConnection(TypeHelper.TRUE_PROP, allTrueProps2, docConfig.clickAction);
		IconButtonConnection connectionUpdateGroup = new IconButtonConnection(TypeHelper.TRUE_PROP, new AnyTrueProps(allTrueProps, allTrueProps2), null);
		CallIfStarted(delegate
		{
			updateGroupPS.Connect(connectionUpdateGroup);
			updateByFileButtonPS.Connect(connctionFile);
			updateByDocumentButtonPS.Connect(connctionDoc);
		});
	}

	public void InitExportConnection(IconButtonConnection connction)
	{
		CallIfStarted(delegate
		{
			exportPDFButtonPS.Connect(connction);
		});
	}

	public void InitRefreshConnection(IconButtonConnection connction)
	{
		CallIfStarted(delegate
		{
			cde_refreshPS.Connect(connction);
		});
	}

	public void InitDetachCdeConnection(IconButtonConnection connction)
	{
		CallIfStarted(delegate
		{
			cde_disconnectFromDocsPS.Connect(connction);
		});
	}

	/// <summary>
	/// The offline label comes from the last sync date. The panel is visible only while offline and
	/// while the second toolbar is enabled.
	/// </summary>
	public void InitOfflineToolbar(IGetEventedProperty<bool> isOffline, IGetEventedProperty<DateTime?> offlineSyncDate)
	{
		CallIfStarted(delegate
		{
			IGetEventedProperty<string> nameProp = null;
			LastSyncDateConnection lastSyncDateConnection = new LastSyncDateConnection(offlineSyncDate);
			nameProp = lastSyncDateConnection.NameProp;
			offlineLayout.Connect(nameProp);
			offlinePS.Connect(new AllTrueProps(isOffline, secondToolbarEnabled));
		});
	}

	/// <summary>
	/// Before Start, actions are combined into one multicast delegate and later run in the order
	/// they were added; after Start they run at once.
	/// </summary>
	private void CallIfStarted(Action act)
	{
		if (started)
		{
			if (act != null)
			{
				act();
			}
		}
		else
		{
			delayedUntilStart = (Action)Delegate.Combine(delayedUntilStart, act);
		}
	}

	private event Action delayedUntilStart;

	protected override void Start()
	{
		base.Start();
		// started is set before the queue runs, so any CallIfStarted call made inside a queued
		// action runs immediately instead of being queued again.
		started = true;
		this.delayedUntilStart?.Invoke();
		this.delayedUntilStart = null;
		// Binds the slider logic to the bottom toolbar's transparency slider, which this code
		// reaches only after Start.
		InitTransparencyLogic();
	}

	private void InitTransparencyLogic()
	{
		Singleton<MainBottomToolbar>.Instance.GetTransparencySlider(out var slider, out var iGUIsliderConnection);
		markupsTransparencySlider.SetSlider(slider, iGUIsliderConnection);
	}

	public void SetGesturesActive(bool state)
	{
		gestureSystem.SetActive(state, true);
	}

	/// <summary>
	/// The preview's right margin is always updated; the sheet's margins are updated only when a
	/// sheet is loaded.
	/// </summary>
	public void SetSheetViewMargins(RectOffset margins)
	{
		markerLargePreview.SetMarginFromRight(margins.right);
		if (currentSheetView != null)
		{
			currentSheetView.SetMargins(margins);
		}
	}

	public void FocusOnRectWithMargins(Rect rect, RectOffset margins)
	{
		AnySheetPresenter.FocusOnRectWithMargins(currentSheetView, margins, rect);
	}

	public event Action OnUpdate;

	private void Update()
	{
		moveSheetOnMarkerSelect = true;
		this.OnUpdate?.Invoke();
	}

	/// <summary>
	/// Vector2.zero is treated as no position, so the sheet does not move for it.
	/// </summary>
	public void MoveSheetToMarkerPos(Vector2 pos, RectOffset margins)
	{
		if (moveSheetOnMarkerSelect && pos != Vector2.zero && currentSheetView != null)
		{
			currentSheetView.SetMargins(margins);
			currentSheetView.AnimateToPosition(pos);
		}
	}

	private void HandleDoubleClick()
	{
		if (this.OnCurrentViewDoubleClick != null)
		{
			this.OnCurrentViewDoubleClick();
		}
	}

	/// <summary>
	/// Starts from an inverted infinite rect so the first markup bounds replace it. If no markup
	/// can be drawn, the result keeps infinite negative size, and ShowMarkupsOnSheet then skips
	/// focusing.
	/// </summary>
	private Rect GetMarkupsBound(List<IssueAndMarkups> issueAndMarkups)
    {
        Rect result = Rect.MinMaxRect(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity);
        foreach (IssueAndMarkups issueAndMarkup in issueAndMarkups)
        {
            foreach (IRawData rawMarkup in issueAndMarkup.rawMarkups)
            {
                IDrawbleMarkup drawbleMarkup = rawMarkup.GetDrawbleMarkup();
                if (drawbleMarkup != null)
                {
                    Rect bounds = drawbleMarkup.GetBounds();
                    result.min = Vector2.Min(result.min, bounds.min);
                    result.max = Vector2.Max(result.max, bounds.max);
                }
            }
        }
        // Scales only the y range by width over height. For extents 2000×1000 the ratio is 2, so a
        // yMin of 0.1 becomes 0.2.
        if (currentSheetView != null)
        {
            Vector2 sheetExtents = currentSheetView.SheetExtents;
            float aspectRatio = sheetExtents.x / sheetExtents.y;
            result.yMin *= aspectRatio;
            result.yMax *= aspectRatio;
        }
        return result;
    }

    /// <summary>
    /// Does nothing unless a sheet is loaded and has extents; the packs are unpacked against that
    /// sheet's size.
    /// </summary>
    public void ShowMarkupsOnSheet(List<IssueAndMarkupsPack> markupsOpaque, List<IssueAndMarkupsPack> markupsTransparent, bool animateTransparent, bool focusOnMarkups)
	{
		if (currentSheetView != null && currentSheetView.HasExtents)
		{
			Vector2 sheetSize = currentSheetView.SheetExtents;
			List<IssueAndMarkups> list = markupsOpaque.ConvertAll((IssueAndMarkupsPack pack) => pack.Unpack(sheetSize));
			List<IssueAndMarkups> list2 = markupsTransparent.ConvertAll((IssueAndMarkupsPack pack) => pack.Unpack(sheetSize));
			// Focuses only on the opaque markups, filling 0.9 of the view. A single-point bound
			// has zero width and height and is not focused.
			if (focusOnMarkups)
			{
				Rect markupsBound = GetMarkupsBound(list);
				if (markupsBound.size.x > 0f || markupsBound.size.y > 0f)
				{
					currentSheetView.FocusOnRect(markupsBound, 0.9f);
				}
			}
			Rect documentRect = currentSheetView.GetDocumentRect();
			IVectorTexureView vectorTexureView = currentSheetView.GetVectorTexureView();
			markupsOpaqueView5.Show(list, vectorTexureView, documentRect);
			markupsOpaqueView5.Visible = true;
			// Stops any fade that is running before a new one starts, so two coroutines never set
			// the opacity at the same time.
			StopTransparencyAnimation();
			float opacity = AplhaToOpacity(settings.OtherMarkupsTransparency);
			// When animated, the fade starts from 0 and goes to the settings opacity; otherwise
			// the settings opacity is applied at once, before Show.
			if (animateTransparent)
			{
				animationCoroutine = StartCoroutine(AnimateMarkupsOpacity(0f, opacity));
			}
			else
			{
				markupsTransparentView5.SetMarkupsOpacity(opacity);
			}
			markupsTransparentView5.Show(list2, vectorTexureView, documentRect);
			markupsTransparentView5.Visible = true;
			// Sheet markups and the snapshot preview exclude each other here and in
			// ShowMarkupOnSnapshot, which clears the sheet markups.
			CloseSnapshotMarkups();
		}
	}

	public void ShowMarkupOnSnapshot(MarkerComponent issue, IMarkupsPack markupsPack, vim.Marker.Comment comment)
	{
		markerLargePreview.Visible = true;
		markerLargePreview.Refresh(issue, markupsPack, comment);
		ClearSheetMarkups();
	}

	public void ClearMarkups()
	{
		ClearSheetMarkups();
		CloseSnapshotMarkups();
	}

	public void ClearSheetMarkups()
	{
		markupsOpaqueView5.Clear();
		markupsOpaqueView5.Visible = false;
		markupsTransparentView5.Clear();
		markupsTransparentView5.Visible = false;
	}

	public void CloseSnapshotMarkups()
	{
		markerLargePreview.Visible = false;
		markerLargePreview.Clear();
	}


	/// <summary>
	/// Viewport buttons show only when the current mode allows them and the project has a scene;
	/// their rect is refreshed only while they are visible.
	/// </summary>
	public void ToggleViewports(bool visibleInCurrentMode)
	{
		var instance = LoadedProject.Instance;
		bool hasScene = LoadedProject.HasScene();
		overlayButtons.Visible = visibleInCurrentMode && hasScene;
		if (overlayButtons.Visible && currentSheetView != null)
		{
			overlayButtons.SetImageRect(currentSheetView.GetDocumentRect());
		}
	}

	/// <summary>
	/// Applies the same right margin to the second toolbar and the offline bar so that both stay
	/// aligned.
	/// </summary>
	public void SetRightMargin(int right)
	{
		toolbar2.setMargin(new RectOffset(0, right, 0, 0));
		offlineLayout.container.setMargin(new RectOffset(0, right, 0, 0));
	}

	/// <summary>
	/// The property update also hides or shows the offline panel through the AllTrueProps built in
	/// InitOfflineToolbar.
	/// </summary>
	public void SetSecondToolbarEnabled(bool val)
	{
		secondToolbarEnabled.Value = val;
		toolbar2.setEnabled(val);
	}

	public void RefreshViewportShields(ralveto.Project.Sheet sheetDoc, ISheetView sheetView)
	{
		overlayButtons.Refresh(sheetDoc, sheetView);
	}

	public void ClearViewportShields()
	{
		overlayButtons.Clear();
	}

	public void ToggleLinks(bool visibleInCurrentMode)
	{
		sheet2sheetLinks.Visible = visibleInCurrentMode;
		if (sheet2sheetLinks.Visible && currentSheetView != null)
		{
			sheet2sheetLinks.SetImageRect(currentSheetView.GetDocumentRect());
		}
	}

	public void ToggleFtsMarkups(bool visibleInCurrentMode)
	{
		ftsTextMarkups.Visible = visibleInCurrentMode;
		if (ftsTextMarkups.Visible && currentSheetView != null)
		{
			ftsTextMarkups.SetImageRect(currentSheetView.GetDocumentRect());
		}
	}

	public void ToggleIssuesSheilds(bool visible)
	{
		issuePins.Visible = visible;
		if (visible && currentSheetView != null)
		{
			Rect documentRect = currentSheetView.GetDocumentRect();
			issuePins.SetImageRect(documentRect);
		}
	}

	/// <summary>
	/// Keeps all six overlay layers on the same document rect as the sheet.
	/// </summary>
	public void SetImageRect(Rect rect)
	{
		markupsOpaqueView5.SetImageRect(rect);
		markupsTransparentView5.SetImageRect(rect);
		issuePins.SetImageRect(rect);
		overlayButtons.SetImageRect(rect);
		sheet2sheetLinks.SetImageRect(rect);
		ftsTextMarkups.SetImageRect(rect);
	}

	public void ZoomIn()
	{
		if (currentSheetView != null)
		{
			currentSheetView.ZoomIn();
		}
	}

	public void ZoomOut()
	{
		if (currentSheetView != null)
		{
			currentSheetView.ZoomOut();
		}
	}

	public void Fit()
	{
		if (currentSheetView != null)
		{
			currentSheetView.Fit();
		}
	}

	public void CloseCreateViewPortMode()
	{
		createSheetPortManager.Close();
	}

	/// <summary>
	/// Collects existing viewports as UV rects and opens the port editor. The sheet size is read
	/// once here and passed to the done callback.
	/// </summary>
	public void EnterCreateViewPortMode(ISheetView sheetView, ralveto.Project.Sheet sheetDocument, Action<Rect, Vector2> CreateSheetPortManager_OnDone, Action CreateSheetPortManager_OnCancel, Action CreateSheetPortManager_OnRemoveAllPorts)
	{
		if (sheetView == null)
		{
			Debug.LogError("unsupported sheetView == null");
			return;
		}
		Vector2 sheetSize = sheetView.SheetExtents;
		List<Rect> list = new List<Rect>();
		if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
		{
			List<vim.SViewPort> viewPorts = sheetDocument.sheet.viewPorts;
			for (int i = 0; i < viewPorts.Count; i++)
			{
				list.Add(SheetsHelper.GetPortRectUV(sheetDocument.sheet, viewPorts[i]));
			}
		}
		// Shrinks the current view to 60% around its centre. For example, UV (0,0,1,1) becomes
		// position 0.2 with size 0.6, which gives (0.2,0.2,0.6,0.6).
		Rect currentViewUV = sheetView.GetCurrentViewUV();
		float shrinkFactor = 0.6f;
		currentViewUV.position += 0.5f * (1f - shrinkFactor) * currentViewUV.size;
		currentViewUV.size *= shrinkFactor;
		createSheetPortManager.Show(delegate(Rect rect)
		{
			CreateSheetPortManager_OnDone(rect, sheetSize);
		}, CreateSheetPortManager_OnCancel, CreateSheetPortManager_OnRemoveAllPorts, currentViewUV, list, sheetSize, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect(), sheetView.WidthInPoints);
	}

	/// <summary>
	/// The toggle button uses state 1 for on and 0 for off.
	/// </summary>
	public void RefreshToggleIssuesButton(bool state, string title)
	{
		toggleIssues.CurrentState = (state ? 1 : 0);
		toggleIssues.Title = title;
	}

	/// <summary>
	/// Markups count as visible if either markup layer is visible.
	/// </summary>
	bool ISheetViewTest.IsMarkupsVisible
	{
		get
		{
			if (!markupsOpaqueView5.Visible)
			{
				return markupsTransparentView5.Visible;
			}
			return true;
		}
	}

	/// <summary>
	/// Pins count as visible only when the layer is visible and has at least one cluster.
	/// </summary>
	bool ISheetViewTest.IsPinsVisible
	{
		get
		{
			if (issuePins.Visible)
			{
				return issuePins.GetClusterCount() > 0;
			}
			return false;
		}
	}

	bool ISheetViewTest.IsLinksVisible => sheet2sheetLinks.Visible;

	bool ISheetViewTest.IsViewportsVisible => overlayButtons.Visible;

	int ISheetViewTest.GetVisibleMarkupsCount => markupsOpaqueView5.GetMarkupsCount() + markupsTransparentView5.GetMarkupsCount();

	int ISheetViewTest.GetVisibleOpaqueMarkupsCount => markupsOpaqueView5.GetMarkupsCount();

	int ISheetViewTest.GetVisibleTransparentMarkupsCount => markupsTransparentView5.GetMarkupsCount();
}
