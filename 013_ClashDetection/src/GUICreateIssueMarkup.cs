/*
 * Runs the screen for marking up an issue. It holds a sheet layer and an optional image layer,
 * picks which one is current, and sends markup, hover, coordinate and inspector requests to that
 * layer. Init has to run before anything else: Awake calls it, and later calls return at once.
 * SetImageAndRefreshMarkupLayer swaps the background image and, when history is asked for, removes
 * the old markups except pins and records the change as grouped undo entries. RefreshCurrentLayer
 * shows one layer's markups and hides the other's, and ChangeInspector moves the close and delete
 * hooks to the inspector being shown.
 */
using aux;
using FTS;
using iGUI;
using issue;
using markup;
using markup.create;
using System;
using System.Linq;
using ui.common;
using UnityEngine;
using Measurements2D;
using GalnotroNs;
using Measurements2D;
using static markup.create.MarkupsHistory;

/// <summary>
/// The class implements the context, hover, transform, inspector and history interfaces itself, so
/// markup tools get this one object and every call lands on whichever layer is current at that
/// moment.
/// </summary>
public class GUICreateIssueMarkup : MonoBehaviour, IContext, IManagerEditMode<IEditableMarkup>, IGetFrontMarkup<IEditableMarkup>, IHoverable, IMarkupMouseTransformer, IHasInspectors, IRefreshInspector, IHistorySaver
{
    [SerializeField] public iGUIContainer container;
    [SerializeField] public iGUIContainer container2;
    [SerializeField] public GestureSystem gestureSystem;
    [SerializeField] public GUIEditMarkerTitle enterTitleContainer;
    [SerializeField] public MarkupManager markupsOnSheet;
    /// <summary>
    /// Each ImageLayer created in SetImageAndRefreshMarkupLayer is given markupsOnImage; sheet
    /// markups live in markupsOnSheet.
    /// </summary>
    [SerializeField] public MarkupManager markupsOnImage;
    /// <summary>
    /// Enabled and disabled together with the image container in ToggleImgContainer.
    /// </summary>
    [SerializeField] Area screenBlockClicksArea;
    [SerializeField] public GUIGesturesHandler guiBlockers;
    [SerializeField] public iGUIContainer leftToolbarContainer;
    [SerializeField] public Element photoButton;
    [SerializeField] public Element attachButton;
    [SerializeField] public Element takeSceneScreenshotButton;
    [SerializeField] public Element doneEditMode;
    [SerializeField] public Element cancelEditMode;
    [SerializeField] public TakeSceneScreenshotForIssue takeSceneScreenshotMode;
    [SerializeField] public GUISelectStampForIssueCreation selectStampUI;

    [Header("image")]
    [SerializeField] iGUIElement guiImgContainer;
    [SerializeField] iGUIImage guiImg;
    [SerializeField] ImageGestureHandler imgGestures;
    [SerializeField] public BubbleHolder bubbleHolder;

    [Header("bottom toolbar")]
    [SerializeField] iGUIElement bottomToolbarContainer;
    [SerializeField] public ToggleButton halftone2dToggle;
    /// <summary>
    /// Initialised with the Auxillary texture type, unlike the two main managers, which use
    /// Default; RefreshOtherMarkups sets its rect.
    /// </summary>
    public OtherMarkupsController otherSheetMarkups;
    [Header("zoom controls")]
    [SerializeField] Element zoomIn;
    [SerializeField] Element fitToScreen;
    [SerializeField] Element zoomOut;

    [Header("Edit gui fields")]
    [SerializeField] public EditMarkupsToolbar toolbar;
    [SerializeField] public GUIPosition3DIssue guiSetPositionMode3D;
    [SerializeField] public MarkupEditText guiEditText;
    [SerializeField] public Element undoBtn;
    [SerializeField] public Element redoBtn;
    [SerializeField] public NotificationTip undoNotification;

    [Header("Stamp fields")]
    [SerializeField] public iGUIElement stampIconsContainer;
    [SerializeField] public Element changePinTypeClickArea;
    [SerializeField] public iGUIElement changePinTypeIcon;
    [SerializeField] public iGUIElement selectedStampContainer;
    [SerializeField] public Element selectedStampWhite;
    [SerializeField] public Element selectedStampStrokeAndText;

    [Header("inspectors")]
    [SerializeField] public iGUIContainer inspectorsContainer;
    [SerializeField] public RectangleInspector rectInspector;
    [SerializeField] public ArrowInspector arrowInspector;
    [SerializeField] public TextInspector textInspector;
    [SerializeField] public CalloutInspector calloutInspector;
    [SerializeField] public ElipseleInspector ellipseInspector;
    [SerializeField] public PolygonInspector polygonInspector;
    [SerializeField] public PenInspector penInspector;
    [SerializeField] public StampPinInspector stampPinInspector;
    [SerializeField] public RegularPinInspector regularPinInspector;


    /// <summary>
    /// Init does not create this; SetImageAndRefreshMarkupLayer and SaveMarkupHistoryElem both
    /// write entries into it.
    /// </summary>
    public MarkupsHistory history;
    /// <summary>
    /// Both flags are set in RefreshCurrentLayer by comparing the current layer with imageLayer and
    /// sheetLayer; both are false while no layer is current.
    /// </summary>
    public EventedProperty<bool> CurrentLayerIsImage;
    public EventedProperty<bool> CurrentLayerIsSheet;

    /// <summary>
    /// Raised at the start of each Update, before the throttled render refresh.
    /// </summary>
    public event Action OnUpdate;

    settings.Paramerters settings => Singleton<SettingsService>.Instance.CurrentSettings;

    public OpenData openData;
    public IRawData clipboardMarkup;
    public SheetLayer sheetLayer;
    public ImageLayer imageLayer;
    /// <summary>
    /// Chosen in SetImageAndRefreshMarkupLayer: the image layer when one exists, else the sheet
    /// layer, else null.
    /// </summary>
    public IMarkupLayer markupsLayer;
    /// <summary>
    /// Receives all routed markup calls; RefreshCurrentLayer changes it and points zoomHander at
    /// the same layer.
    /// </summary>
    public IMarkupLayer currentLayer;
    public ClickStrategy<IEditableMarkup> clickStrategy;
    public SelectedClickStrategy selectedClickStrategy;
    /// <summary>
    /// While it is null the zoom buttons are hidden and the three zoom handlers do nothing.
    /// </summary>
    IZoomButtonsHandler zoomHander;

    public DataWithChange<Vector3>? issuePosition3D { get; private set; }
    public void Set3DPosition(DataWithChange<Vector3>? pos)
    {
        // A null value clears the stored 3D position, since the setter of issuePosition3D is
        // private.
        issuePosition3D = pos; 
    }

    public IStampDataForList stampTemplate { get; private set; }

    IMarkupLayer IContext.markupsLayer => markupsLayer;
    IMarkupLayer IContext.currentLayer => currentLayer;
    SheetLayer IContext.sheetLayer => sheetLayer;
    ClickStrategy<IEditableMarkup> IContext.clickStrategy => clickStrategy;
    EditMarkupsToolbar IContext.toolbar => toolbar;

    public OpenData.PositionMode? enabledPositioning;

    public IInspector currentInspector { get; private set; }

    /// <summary>
    /// Callbacks given with the inspector now shown; they are cleared when that inspector closes
    /// and replaced when another opens.
    /// </summary>
    InspectorOpenData? inspectorOpenData;

    void Awake()
    {
        Init();
    }

    /// <summary>
    /// Together with needRefreshRender, this limits Update to one RefreshRender per 1.5 seconds.
    /// </summary>
    float lastRefreshRenderTime;
    bool needRefreshRender;
    bool initialized;

    public void Init()
    {
        // Repeat calls stop here, so the zoom and click callbacks are not added a second time,
        // which would run each action twice per click.
        if (initialized) { return; }

        initialized = true;

        sheetLayer = null;
        imageLayer = null;
        currentLayer = null;
        markupsLayer = null;

        CurrentLayerIsImage = new EventedProperty<bool>();
        CurrentLayerIsSheet = new EventedProperty<bool>();

        selectedClickStrategy = new SelectedClickStrategy();

        // The click strategy wraps the selected-state strategy built just above.
        clickStrategy = new ClickStrategy<IEditableMarkup>(selectedClickStrategy);

        // Binds the image container and the click blocker to the image-layer flag, so both follow
        // RefreshCurrentLayer.
        CurrentLayerIsImage.SetHandlerAndRefresh(ToggleImgContainer);

        markupsOnSheet.Init(MarkupsViewDecorator.TextureType.Default);
        otherSheetMarkups.Init(MarkupsViewDecorator.TextureType.Auxillary);
        markupsOnImage.Init(MarkupsViewDecorator.TextureType.Default);

        zoomIn.clickCallback += ZoomInHandler;
        fitToScreen.clickCallback += FitHandler;
        zoomOut.clickCallback += ZoomOutHandler;

        screenBlockClicksArea.clickCallback += () =>
        {
            // hacky way to prevent mouse clicks from falling through the backgound image
        };
    }

    ScrollOnBorderHelper scrollOnBorderHelper = new ScrollOnBorderHelper(48, 0, 100, 33, 40);
    /// <summary>
    /// GetDir gives a screen-space direction, zero while the pointer is away from the borders. It
    /// is scaled to 200 pixels per second of frame time, for example 200 × 0.016 = 3.2 pixels in a
    /// 16 ms frame. It is then negated, converted back to UI space and passed to the current
    /// layer's drag handler. A current layer is needed whenever the pointer is on a border. Returns
    /// the scaled vector.
    /// </summary>
    public Vector2 TryScrollOnScreenBorder(Vector2 mouse)
    {
        Vector2 dir = scrollOnBorderHelper.GetDir(mouse.AdoptUIToScreen());
        
        if (dir != Vector2.zero)
        {
            const float speed = 200; // pixels per second
            float speedNow = speed * Time.deltaTime;
            dir *= speedNow;

            currentLayer.handler.Drag(mouse, (-dir).AdoptScreenToUI());

            // The full re-render is left to Update, which throttles it.
            needRefreshRender = true;
        }
        return dir;
    }

    public void ToggleOtherMarkupsVisible(bool val)
    {
        otherSheetMarkups.SetVisible(val);
    }

    public void ToggleHalftone2dVisible(bool val)
    {
        halftone2dToggle.enabled = val;
    }

    public void ToggleBottomToolbarVisible(bool val)
    {
        bottomToolbarContainer.enabled = val;
        // Margins depend on the bottom toolbar, so they are recomputed with its new state.
        RefreshOffset(bottomToolbarVisible: val);
    }

    public void SetSheetLayer(SheetLayer layer)
    {
        this.sheetLayer = layer;
    }

    public void Refresh3DBubble_ForEditMode(OpenData.IssueObject issueWrapper)
    {
        // With no issue or no data, stampData stays null and the plain bubble is refreshed.
        var meta = issueWrapper?.GetData();
        
        StampsHelper.StampBubbleData? stampData = null;

        if (meta != null && StampsHelper.IsStamp3D(meta))
        {
            stampData = new StampsHelper.StampBubbleData { ABR = StampsHelper.GetABR(meta), color = StampsHelper.GetStampColor(meta)};
        }

        Refresh3DBubble(stampData);
    }

    public void Refresh3DBubble(StampsHelper.StampBubbleData? stampData = null)
    {
        bubbleHolder.RefreshBubble(stampData);
        bubbleHolder.ToggleBehaviour_HideOnCloseToCamera(true);
    }

    public void SetTemplate(IStampDataForList stampTemplate)
    {
        this.stampTemplate = stampTemplate;
        
        // With no template the pin-type icon is shown; with one, the stamp preview is shown
        // instead.
        changePinTypeIcon.setEnabled(stampTemplate == null);
        
        selectedStampContainer.setEnabled(stampTemplate != null);

        if (stampTemplate != null)
        {
            string ABR = stampTemplate.ABR;
            selectedStampStrokeAndText.label.text = ABR;
            // Abbreviations longer than two characters get size 9 in Roboto Black, others size 14
            // in Roboto Bold; for example "ABC" gets 9 and "AB" gets 14.
            selectedStampStrokeAndText.Style.fontSize = ABR.Length > 2 ? 9 : 14;
            selectedStampStrokeAndText.Style.font = ABR.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;

            ColorTypeEnum col = stampTemplate.colorEnum;
            var unityCol = ColorsDef.ConvertToColor(col);
            // The white element is shown only for the White colour; label and background take the
            // converted colour in every case.
            selectedStampWhite.enabled = col == ColorTypeEnum.White;
            selectedStampStrokeAndText.labelColor = unityCol;
            selectedStampStrokeAndText.backgroundColor = unityCol;
        }
    }

    public void RefreshOffset(bool bottomToolbarVisible)
    {
        // Top margin is 96 while the title entry is enabled, else 48; bottom is 33 while the
        // toolbar shows, else 0. For example, a shown title and a hidden toolbar give (0, 0, 96,
        // 0) for both the inspectors and the left toolbar.
        int topOffset = enterTitleContainer.container.enabled ? 96 : 48;
        int bottomOffset = bottomToolbarVisible ? 33 : 0;

        var offsetRect = new RectOffset(0, 0, topOffset, bottomOffset);
        inspectorsContainer.setMargin(offsetRect);

        leftToolbarContainer.setMargin(offsetRect);
    }

    /// <summary>
    /// Arms a one-shot tip. If undo is already usable it shows now; otherwise the next call to
    /// CheckToShowUndoNotification shows it once the undo button is enabled and interactable.
    /// </summary>
    void SetHookForUndoNotification()
    {
        showUndoNotifWhenUndoVisible = true;
        CheckToShowUndoNotification();
    }

    bool showUndoNotifWhenUndoVisible = false;
    public void CheckToShowUndoNotification()
    {
        if (showUndoNotifWhenUndoVisible && undoBtn.enabled && undoBtn.Interactable )
        {
            // The flag is cleared first, so each arming shows the tip at most once.
            showUndoNotifWhenUndoVisible = false;
            undoNotification.ShowIfNotRemembered(); 
        }
    }

    void ToggleImgContainer(bool enable)
    {
        guiImgContainer.setEnabled(enable);
        screenBlockClicksArea.setEnabled(enable);
    }

    void RefreshZoomEnabled(bool value)
    {
        zoomIn.enabled = value;
        zoomOut.enabled = value;
        fitToScreen.enabled = value;
    }

    void RefreshZoomInteractable(bool interactable)
    {
        zoomIn.Interactable = interactable;
        fitToScreen.Interactable = interactable;
        zoomOut.Interactable = interactable;
    }

    public void ZoomInHandler()
    {
        // Without a current layer there is no zoom handler, and the click is ignored.
        if (zoomHander != null)
        {
            zoomHander.ZoomIn();
        }
    }

    public void ZoomOutHandler()
    {
        if (zoomHander != null)
        {
            zoomHander.ZoomOut();
        }
    }

    public void FitHandler()
    {
        if (zoomHander != null)
        {
            zoomHander.Fit();
        }
    }

    public void RefreshOtherMarkups(IRectProvider rectProvider)
    {
        otherSheetMarkups.SetImageRect(rectProvider.GetRect());
    }

    void Update()
    {
        if (OnUpdate != null)
        {
            OnUpdate.Invoke();
        }

        // lastRefreshRenderTime holds the earliest time for the next render. After a render at t =
        // 10, a request made later waits until t = 11.5, and several requests in between lead to
        // one render.
        if ( needRefreshRender && lastRefreshRenderTime < Time.time)
        {
            needRefreshRender = false;

            lastRefreshRenderTime = Time.time + 1.5f;
            currentLayer.RefreshRender();
        }
    }

    /// <summary>
    /// Replaces or removes the background image and, when data.historyAction is set, removes old
    /// markups and records undo entries. Old markups are taken before the image layer changes, so
    /// the removals come from the layers as they were.
    /// </summary>
    public void SetImageAndRefreshMarkupLayer(ChangeImageLayerData data)
    {
        System.Collections.Generic.List<MarkupsHistory.MarkupDeleted> deleteOldImageHistory = null;
        System.Collections.Generic.List<MarkupsHistory.MarkupDeleted> deleteOldSheetHistory = null;

        MarkupsHistory.TextureChanged textureChanged = null;

        // Recording needs a layer that existed before this call; with none, the request is dropped
        // and nothing below is deleted or recorded.
        if (data.historyAction.HasValue && markupsLayer == null)
        {
            data.historyAction = null;
        }

        // keepOldImageMarkups spares only the image layer; sheet markups below are removed
        // whenever history is recorded.
        if (imageLayer != null && !data.keepOldImageMarkups)
        {
            IMarkupLayer markupLayer = AsLayer(imageLayer);

            if (data.historyAction.HasValue)
            {
                // Removal happens only while history is recorded; the returned MarkupDeleted
                // entries become the undo entries.
                deleteOldImageHistory = markupLayer.markups.DeleteAllButPin(markupLayer.layerType);
            }
        }

        if (sheetLayer != null)
        {
            IMarkupLayer markupLayer = AsLayer(sheetLayer);

            if (data.historyAction.HasValue)
            {
                deleteOldSheetHistory = markupLayer.markups.DeleteAllButPin(markupLayer.layerType);
            }
        }

        // The old texture is read before Refresh replaces it, so TextureChanged can hold both the
        // old and the new one.
        TextureInfo? oldImage = null;
        if (imageLayer != null)
        {
            oldImage = imageLayer.textureInfo;
        }

        var newImage = data.textureInfo;
        if (newImage != null)
        {
            // The first image creates the layer; later images refresh the same object, so
            // references held in currentLayer and markupsLayer stay valid.
            if (imageLayer == null)
            {
                imageLayer = new ImageLayer(
                    guiImg,
                    imgGestures,
                    markupsOnImage,
                    newImage.Value,
                    data.props);
            }
            else
            {
                imageLayer.Refresh(newImage.Value, data.props);
            }

            
        }
        else
        {
            if (imageLayer != null)
            {
                // With no new image, the image layer's markups are cleared without history and the
                // layer is dropped, so the sheet becomes the markups layer.
                AsLayer(imageLayer).ClearMarkups();
            }

            imageLayer = null;
        }

        // Priority is image layer, then sheet layer, then none.
        if(imageLayer != null)
        {
            markupsLayer = imageLayer;
        }
        else if (sheetLayer != null)
        {
            markupsLayer = sheetLayer;
        }
        else
        {
            markupsLayer = null;
        }

        if (markupsLayer != null && data.historyAction.HasValue)
        {
            // Recorded even when the image is removed, in which case the new texture is null.
            textureChanged = new TextureChanged(oldImage, newImage);
        }

        if (data.historyAction.HasValue)
        {
            // This mode groups sheet removals, image removals, the texture change and any position
            // change into one IMAGE entry, in that order; nothing is added when the list is empty.
            if (data.historyAction == HistoryAction.SAVE_TEXTURE_CHANGE_WHITH_MARKUPS)
            {
                var multiAction = new System.Collections.Generic.List<MarkupsHistory.IHistoryElem>();

                if (deleteOldSheetHistory != null)
                    multiAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupDeleted, MarkupsHistory.IHistoryElem>(deleteOldSheetHistory));

                if (deleteOldImageHistory != null)
                    multiAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupDeleted, MarkupsHistory.IHistoryElem>(deleteOldImageHistory));

                if (textureChanged != null)
                    multiAction.Add(textureChanged);

                if (data.positionChangingHistory != null)
                    multiAction.Add(data.positionChangingHistory);

                if (multiAction.Any())
                {
                    history.AddHistory(new MultiHistoryElem(multiAction, HistoryOverView.IMAGE));
                }

            }
            else
            {
                // Other actions build a first entry with sheet removals, image removals, texture
                // change and position change, then MarkupCreated entries for the image markups in
                // reverse order. For example, removals [a, b, c] end with creations [c, b, a]. The
                // image removals are then added again as a separate entry.
                var multiAction = new System.Collections.Generic.List<MarkupsHistory.IHistoryElem>();

                if (deleteOldSheetHistory != null)
                    multiAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupDeleted, MarkupsHistory.IHistoryElem>(deleteOldSheetHistory));

                System.Collections.Generic.List<MarkupCreated> deleteMarkupsFromOldImageReverse = null;
                if (deleteOldImageHistory != null)
                {
                    deleteMarkupsFromOldImageReverse = new System.Collections.Generic.List<MarkupCreated>();

                    //The reverse is only for creations on undo, so we don't need to ad a redo instance of such, they are represented by the first loop befor the textureChanget and secont additiona after
                    for (int x = deleteOldImageHistory.Count-1; x >= 0; x--)
                    {
                        MarkupDeleted elem = deleteOldImageHistory[x];
                        // Each creation copies the view type, markup index and saved markup from
                        // the removal it mirrors.
                        deleteMarkupsFromOldImageReverse.Add(new MarkupCreated(elem.historyOverView, elem.markupIndex, elem.wasMarkup));
                    }

                    multiAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupDeleted, MarkupsHistory.IHistoryElem>(deleteOldImageHistory));
                }

                if (textureChanged != null)
                    multiAction.Add(textureChanged);

                if (data.positionChangingHistory != null)
                    multiAction.Add(data.positionChangingHistory);

                if (deleteMarkupsFromOldImageReverse != null)
                    multiAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupCreated, MarkupsHistory.IHistoryElem>(deleteMarkupsFromOldImageReverse));


                if (multiAction.Any())
                {
                    history.AddHistory(new MultiHistoryElem(multiAction, HistoryOverView.IMAGE));
                }

                // The undo tip is armed only when image markups were actually removed.
                if(deleteMarkupsFromOldImageReverse != null && deleteMarkupsFromOldImageReverse.Any())
                {
                    SetHookForUndoNotification();
                }

                // A second entry holding only the image removals, tagged with the first removal's
                // view type rather than IMAGE; the Any check keeps the [0] read off an empty list.
                System.Collections.Generic.List<MarkupsHistory.IHistoryElem> deleteMarkupsFromOldImageReverseAction = new System.Collections.Generic.List<IHistoryElem>();
                if (deleteOldImageHistory != null)
                    deleteMarkupsFromOldImageReverseAction.AddRange(ListUtil.Convert<MarkupsHistory.MarkupDeleted, MarkupsHistory.IHistoryElem>(deleteOldImageHistory));

                if (deleteMarkupsFromOldImageReverseAction.Any())
                    history.AddHistory(new MultiHistoryElem(deleteMarkupsFromOldImageReverseAction, deleteMarkupsFromOldImageReverseAction[0].historyOverView));
            }
        }

    }

    IMarkupLayer AsLayer(IMarkupLayer layer)
    {
        // Returns its argument unchanged, typed as IMarkupLayer.
        return layer;
    }

    public void RefreshCurrentLayer(IMarkupLayer layer)
    {
        // Passing the layer that is already current does nothing, so the flags and zoom buttons
        // are not raised again.
        if (currentLayer != layer)
        {
            // Passing null hides the old layer's markups, clears both flags and hides the zoom
            // buttons.
            if (currentLayer != null)
            {
                currentLayer.markups.Visible = false;
            }

            currentLayer = layer;
            zoomHander = currentLayer;

            if (currentLayer != null)
            {
                currentLayer.markups.Visible = true;
            }

            CurrentLayerIsSheet.Value = currentLayer != null && currentLayer == sheetLayer;
            CurrentLayerIsImage.Value = currentLayer != null && currentLayer == imageLayer;

            RefreshZoomEnabled(zoomHander != null);
        }
    }

    IUIData IContext.GetAuxData()
    {
        // This and the routed members below forward to the current layer; with none they log an
        // error and return null, false, a zero vector or a fixed width instead of throwing.
        if (currentLayer != null)
        {
            return currentLayer.GetAuxData();
        }
        else
        {
            Debug.LogError("currentLayer value null");
            return null;
        }
    }

    void IContext.AddMarkup(IEditableMarkup shape)
    {
        if (currentLayer != null)
        {
            currentLayer.markups.AddMarkup(shape);
        }
        else
        {
            Debug.LogError("layer value null");
        }
    }

    void IContext.RemoveMarkup(IEditableMarkup shape)
    {
        if(currentLayer != null)
        {
            currentLayer.markups.RemoveMarkup(shape);
        }
        else
        {
            Debug.LogError("layer value null");
        }
    }

    IEditableMarkup IGetFrontMarkup<IEditableMarkup>.GetFrontMarkupByCondition(Predicate<IEditableMarkup> condition)
    {
        if(currentLayer != null)
        {
            return currentLayer.markups.GetFrontMarkupByCondition(condition);
        } 
        else
        {
            Debug.LogError("currentLayer value null");
            return null;
        }
    }

    bool IHoverable.IsMouseTrasformedOverMarkup(Vector2 mouseTransformed)
    {
        if (currentLayer != null)
        {
            return currentLayer.markups.IsMouseTrasformedOverMarkup(mouseTransformed);
        }
        else
        {
            Debug.LogError("currentLayer value null");
            return false;
        }
    }

    Vector2 IMarkupMouseTransformer.TransformPointToLocal(Vector2 pos)
    {
        if (currentLayer != null)
        {
            return currentLayer.markups.TransformPointToLocal(pos);
        }
        else
        {
            Debug.LogError("currentLayer value null");
            return Vector2.zero;
        }
    }

    Vector2 IMarkupMouseTransformer.TransformLocalDeltaToScreen(Vector2 pos)
    {
        if (currentLayer != null)
        {
            return currentLayer.markups.TransformLocalDeltaToScreen(pos);
        }
        else
        {
            Debug.LogError("currentLayer value null");
            return Vector2.zero;
        }
    }

    Vector2 IMarkupMouseTransformer.TransformLocalPointToScreen(Vector2 pos)
    {
        if (currentLayer != null)
        {
            return currentLayer.markups.TransformLocalPointToScreen(pos);
        }
        else
        {
            Debug.LogError("currentLayer value null");
            return Vector2.zero;
        }
    }

    float IContext.pixelWidth
    {
        get
        {
            if (currentLayer != null)
            {
                return currentLayer.markups.rectWidth;
            }
            else
            {
                Debug.LogError("currentLayer value null");
                return 1000;
            }
        }
    }

    void ChangeInspector(IInspector inspector, InspectorOpenData? openData) {
        // Showing the inspector that is already current returns here, so its open data is kept
        // even when a new model was just shown on it.
        if (currentInspector == inspector) return;
        if (currentInspector != null)
        {
            // The hooks come off first, because the handlers read inspectorOpenData, which is
            // about to change.
            currentInspector.OnDelete -= HandleInspectorDeleteMarkup;

            currentInspector.OnWantsToBeClosed -= HandleInspectorWantsToBeClosed;

            if (currentInspector.Model != null)
            {
                // The leaving inspector's edits are written back to its shape before it is hidden.
                currentInspector.Model.SaveShapeProps();
            }
           
            currentInspector.IsVisible = false;
            inspectorOpenData = null;
        }

        currentInspector = inspector;

        // A null inspector only closes the old one, as CloseInspector does.
        if (currentInspector != null)
        {
            inspectorOpenData = openData;

            currentInspector.IsVisible = true;

            currentInspector.OnWantsToBeClosed += HandleInspectorWantsToBeClosed;

            currentInspector.OnDelete += HandleInspectorDeleteMarkup;
        }


    }

    void HandleInspectorWantsToBeClosed()
    {
        // Either callback may be missing; a close or delete click then does nothing.
        if (inspectorOpenData.HasValue && inspectorOpenData.Value.HandleCloseClick != null)
        {
            inspectorOpenData.Value.HandleCloseClick();
        }
    }

    void HandleInspectorDeleteMarkup()
    {
        if (inspectorOpenData.HasValue && inspectorOpenData.Value.HandleDeleteClick != null)
        {
            inspectorOpenData.Value.HandleDeleteClick();
        }

    }

    void IHasInspectors.CloseInspector()
    {
        ChangeInspector(null, null);
    }

    void IRefreshInspector.RefreshInspector()
    {
        if(currentInspector != null)
        {
            currentInspector.ForceRefresh();
        }
    }

    void IHasInspectors.HandleShowArrow(MPArrow shape, bool dummyInspector, InspectorOpenData openData)
    {
        // Each HandleShow method builds a model for the shape and shows it before ChangeInspector,
        // which, on a switch, saves the leaving model's shape properties.
        arrowInspector.Show(new MPArrowInspectorModel(shape, this, false), dummyInspector: dummyInspector);

        ChangeInspector(arrowInspector, openData);
    }

    void IHasInspectors.HandleShowLine(MPArrow shape, bool dummyInspector, InspectorOpenData openData)
    {
        // Lines share the arrow inspector; the true flag in the model marks the shape as a line.
        arrowInspector.Show(new MPArrowInspectorModel(shape, this, true), dummyInspector: dummyInspector);

        ChangeInspector(arrowInspector, openData);
    }

    void IHasInspectors.HandleShowRect(MPRect shape, bool dummyInspector, InspectorOpenData openData)
    {
        rectInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector: dummyInspector);

        ChangeInspector(rectInspector, openData);
    }

    void IHasInspectors.HandleShowText(MPRect shape, bool dummyInspector, InspectorOpenData openData)
    {
        textInspector.Show(new MPRTextInspectorModel(shape, this), dummyInspector: dummyInspector);

        ChangeInspector(textInspector, openData);
    }

    void IHasInspectors.HandleShowEllipse(MPRect shape, bool dummyInspector, InspectorOpenData openData)
    {
        // Ellipses use the rectangle model type with the ellipse inspector.
        ellipseInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector: dummyInspector);

        ChangeInspector(ellipseInspector, openData);
    }

    void IHasInspectors.HandleShowPen(MPPen shape, bool dummyInspector, InspectorOpenData openData)
    {
        string text = UserText.GetLocalizedString("Pen Inspector");
        // Pen and polyline share penInspector and differ only in the localized title passed to the
        // model.
        penInspector.Show(new MPPenInspectorModel(shape, this, text), dummyInspector: dummyInspector);

        ChangeInspector(penInspector, openData);
    }

    void IHasInspectors.HandleShowPolygon(MPPolygon shape, bool dummyInspector, InspectorOpenData openData)
    {
        polygonInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector: dummyInspector);

        ChangeInspector(polygonInspector, openData);
    }

    void IHasInspectors.HandleShowPolyline(MPPolyline shape, bool dummyInspector, InspectorOpenData openData)
    {
        string text = UserText.GetLocalizedString("Polyline Inspector");
        penInspector.Show(new MPPenInspectorModel(shape, this, text), dummyInspector: dummyInspector);

        ChangeInspector(penInspector, openData);
    }

    void IHasInspectors.HandleShowCallout(MPCallout shape, bool dummyInspector, InspectorOpenData openData)
    {
        calloutInspector.Show(new MPCalloutInspectorModel(shape, this), dummyInspector: dummyInspector);

        ChangeInspector(calloutInspector, openData);
    }
    void IHasInspectors.HandleShowStampPin(StampEditableShape shape, InspectorOpenData openData)
    {
        // Pin inspectors are always shown with false, where the other shapes pass dummyInspector.
        stampPinInspector.Show(new StampInspectorModel(shape, this), false);
        ChangeInspector(stampPinInspector, openData);
    }
    void IHasInspectors.HandleShowRegularPin(PinEditableShape shape, InspectorOpenData openData)
    {
        regularPinInspector.Show(new RegularPinInspectorModel(shape, this), false);
        ChangeInspector(regularPinInspector, openData);
    }

    void IHistorySaver.SaveMarkupHistoryElem(IEditableMarkup markup, Func<HistoryOverView, int, MarkupHistoryElem> act)
    {
        // Interface calls always record against the current layer.
        SaveMarkupHistoryElem(currentLayer, markup, act);
    }

    void SaveMarkupHistoryElem(IMarkupLayer layer, IEditableMarkup markup, Func<HistoryOverView, int, MarkupHistoryElem> act)
    {
        if (layer != null && markup != null)
        {
            // A negative index means the markup is not in that layer; then nothing is recorded or
            // logged. act builds the entry from the layer's view type and the index; for example,
            // a markup at index 2 gives act(view, 2).
            var index = layer.markups.GetMarkupIndex(markup);
            if (index >= 0)
            {
                var historyOverview = markup.GetViewType(layer.layerType);

                var histroyElem = act(historyOverview, index);

                history.AddHistory(histroyElem);
            }
        }
        else
        {
            Debug.LogError("SaveMarkupHistoryElem layer == null || markup == null");
        }
    }
}
