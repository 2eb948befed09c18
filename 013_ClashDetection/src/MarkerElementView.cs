/*
 * Draws one list row for a MarkerElement2 and turns its button and area clicks into parameterless
 * events for that element. Refresh must run first, because it stores the element and marker record
 * that RefreshData, RefreshSelectedState and UpdateView read. It resizes the row, fills labels,
 * stamp graphics, status and priority, then applies the mode buttons and highlight colours. Labels
 * and stamp visuals come from the latest record. The clash-group toggle and selected-names count
 * come from the effective record, which can differ in history mode.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui;
using ui.common;
using UnityEngine;
using EventType = UnityEngine.EventType;


public class MarkerElementView : MonoBehaviour, IView
{
    [SerializeField] iGUIElement container;

    [SerializeField] private Area areaButton;

    [SerializeField] iGUIElement btnsContainer;
    [SerializeField] private ToggleButton selectBtn;
    [SerializeField] private ToggleButton selectMultipleBtn;
    [SerializeField] private ToggleButton deleteBtn;
    [SerializeField] private Element labelId;
    [SerializeField] private Element labelNum;
    [SerializeField] private Element labelWho;
    [SerializeField] private iGUILabel labelNotificationsNum;

    [SerializeField] private Element text;


    [SerializeField] iGUIElement newIndicatorContainer;
    [SerializeField] iGUIElement deadlineIndicatorContainer;
    [SerializeField] iGUIElement notificationContainer;
    [SerializeField] iGUIElement notificationBackground;
    [SerializeField] iGUIElement markerBackground;
    /// <summary>
    /// Label colour for closed issues, read from the status table when the class is first used.
    /// </summary>
    public static Color closedColor = MarkersHelper.statuses[vim.Marker.StatusEnum.Closed].color;
    public static Color backBlue = ColorsDef.FromInt(182, 216, 255);

    [SerializeField] iGUIElement highlightBordersContainer;

    [SerializeField] iGUIElement clashIdentificator;
    [SerializeField] Element clashIcon;

    [SerializeField] iGUIElement Identificator3d2d;
    [SerializeField] Element typeTextureElement;
    [SerializeField] Texture2D typeTexture3d;
    [SerializeField] Texture2D typeTexture2d;
    [SerializeField] Texture2D typeTextureFromBCF;
    [SerializeField] Texture2D clashOldTex;
    [SerializeField] Texture2D clashNewTex;

    [SerializeField] Element priorityIcon;
    [SerializeField] Element priorityBack;


    [SerializeField] private List<iGUIElement> highlightBorders;
    private MarkerElement2 elem;

    [SerializeField]
    private MarkerStatus guiStatus;

    [SerializeField]
    private List<iGUIElement> offlineElements;

    [SerializeField] private GUIToggleClashGroup clashGroupToggle;
    [SerializeField] private GUIOpenSelectedNames openSelectedNames;

    private vim.Marker data;
    /// <summary>
    /// Offsets and margins that differ between stamp rows and normal rows; RefreshData picks one
    /// set on each refresh. textLeftOffsetNormal is never assigned, so it stays 0.
    /// </summary>
    private int selectionNamesYNormal = 62;
    private int selectionNamesYStamp = 50;
    private int btnsMarginNormal = 8;
    private int btnsMarginStmap = 5;
    private int textLeftOffsetNormal;
    private int textLeftOffsetStamp = 32;

    public event Action onSelectClick;
    public event Action onAreaClicked;
    public event Action onAreaSelectShiftClicked;
    public event Action onAreaDoubleClicked;
    public event Action onClashGroupClicked;
    public event Action OnOpenSelectedNamesClicked;

    [SerializeField]
    private iGUIElement stampContainer;
    [SerializeField]
    private Element stampStrokeAndText;
    [SerializeField]
    private Element stampFill;
    [SerializeField]
    private Texture2D stampStrokeTex;
    [SerializeField]
    private Texture2D stampFillTex;
    [SerializeField]
    private Texture2D clashStampStrokeTex;
    [SerializeField]
    private Texture2D clashStampFillTex;
    
    [SerializeField]
    private Element procoreRfiIcon;
    
    /// <summary>
    /// Every mode button raises the same OnSelectClick. Each also routes shift-clicks through
    /// AreaDetailClicked, so shift-clicking a button acts like shift-clicking the area.
    /// </summary>
    private void Awake()
    {
        selectBtn.clickCallback += OnSelectClick;
        selectMultipleBtn.clickCallback += OnSelectClick;
        deleteBtn.clickCallback += OnSelectClick;

        areaButton.clickCallback += AreaClicked;
        areaButton.doubleClickCallback += AreaDoubleClicked;
        areaButton.clickCallbackWithDetails += AreaDetailClicked;

        deleteBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectMultipleBtn.clickCallbackWithDetails += AreaDetailClicked;

        clashGroupToggle.clickCallback += ClashGroupBtn_clickCallback;
        openSelectedNames.clickCallback += () =>
        {
            OnOpenSelectedNamesClicked?.Invoke();
        };
    }
    
    /// <summary>
    /// Clears only the four select and area events. Clash-group and selected-names listeners stay
    /// attached.
    /// </summary>
    public void ResetEvents()
    {
        onSelectClick = null;
        onAreaClicked = null;
        onAreaSelectShiftClicked = null;
        onAreaDoubleClicked = null;
    }
    
    public GameObject gObject
    {
        get { return this.gameObject; }
    }

    public void SetY(float y)
    {
        container.positionAndSize.y = y;
    }

    /// <summary>
    /// The element and record are cached here, and every later refresh step reads them.
    /// </summary>
    public void Refresh(MarkerElement2 elem)
    {
        this.elem = elem;
        data = elem.markerComponent.data;

        // Height is set only when it differs. For example, a row at 117 reused for a stamp shrinks
        // to 102.
        if (container.rect.height != elem.height)
        {
            container.setHeight(elem.height);
        }
        RefreshData();
        RefreshSelectedState();
        UpdateView();
    }

    private void RefreshData()
    {
        labelWho.Title = MarkersHelper.GetUserName(data.Assigned);

        MarkersHelper.GetIssueIdAndNumber(data, out var generatedId, out var number);
        labelId.Title = generatedId;
        labelNum.Title = number;

        // guiContent is reused to measure the title. Text taller than the box is anchored top-left
        // so its first lines show; otherwise it is centred vertically.
        guiContent.text = MarkersHelper.notNullTitle(data);
        if (text.Style.CalcHeight(guiContent, text.rect.width) > text.rect.height)
        {
            text.Style.alignment = TextAnchor.UpperLeft;
        }
        else
        {
            text.Style.alignment = TextAnchor.MiddleLeft;
        }


        // Defaults for a normal row; a stamp row overrides all three below.
        var btnsMargin = btnsMarginNormal;
        var leftOffset = textLeftOffsetNormal;
        var selectionNamesY = selectionNamesYNormal;

        if (StampsHelper.IsStamp(data))
        {
            // Font size and font depend on the length of the abbreviation. The texture pair
            // switches to the clash variant when the marker has clashes.
            var stampTitle = StampsHelper.GetABR(data);
            stampStrokeAndText.label.text = stampTitle;

            var sizeAndFont = MarkersHelper.GetStampFontSizeAndFont(stampTitle.Length);
            var fontSize = sizeAndFont.Item1;
            var font = sizeAndFont.Item2;
            stampStrokeAndText.Style.fontSize = fontSize;
            stampStrokeAndText.Style.font = font;
            
            var color = ColorsDef.ConvertToColor(StampsHelper.GetStampEnumColor(data));
            stampStrokeAndText.labelColor = color;
            stampStrokeAndText.backgroundColor = color;
            stampStrokeAndText.Style.normal.background = MarkersHelper.HasClashes(data) ? clashStampStrokeTex : stampStrokeTex;
            stampFill.Style.normal.background = MarkersHelper.HasClashes(data) ? clashStampFillTex : stampFillTex;
            btnsMargin = btnsMarginStmap;
            leftOffset = textLeftOffsetStamp;
            // идет под текстом 2px border
            selectionNamesY = selectionNamesYStamp;
        }
        // Applied as a negative top margin and an equal positive bottom margin: 8 for normal rows,
        // 5 for stamps.
        var btnsMarginVal = btnsContainer.margin;
        btnsMarginVal.top = -btnsMargin;
        btnsMarginVal.bottom = btnsMargin;
        btnsContainer.setMargin(btnsMarginVal);

        var textMargin = text.margin;
        textMargin.left = leftOffset;
        text.setMargin(textMargin);
        
        openSelectedNames.SetY(selectionNamesY);

        stampContainer.enabled = StampsHelper.IsStamp(data);
        procoreRfiIcon.enabled = ProcoreHelper.IsProcoreRFI(data);
        text.Title = MarkersHelper.notNullTitle(data);
        notificationContainer.setEnabled(MarkersHelper.HasCommentNotifications(data));

        labelNotificationsNum.label.text = data.UnreadComments.ToString();
        RefreshTypeIdentification();
        // The status widget is hidden for Procore RFI markers and refreshed only for other
        // markers.
        guiStatus.container.enabled = !ProcoreHelper.IsProcoreRFI(data);
        if (!ProcoreHelper.IsProcoreRFI(data))
        {
            var mStatus = MarkersHelper.statuses[data.Status];

            // True only when the status is Closed and StatusIsAuto is set; otherwise it stays
            // null.
            bool? debugCustom = null;
            if (mStatus.status == vim.Marker.StatusEnum.Closed && data.StatusIsAuto)
            {
                debugCustom = data.StatusIsAuto;
            }
            guiStatus.Refresh(mStatus, debugCustom);
        }

        // Priority styling comes from the priorities table: background colour, icon texture and
        // icon tint.
        var priorityData = MarkersHelper.priorities[data.Priority];
        priorityBack.backgroundColor = priorityData.backgroundColor;
        priorityIcon.Style.normal.background = priorityData.texture;
        priorityIcon.backgroundColor = priorityData.textureColor;
    }

    /// <summary>
    /// Clash markers show only the clash icon, with the new or old texture chosen by whether rclash
    /// is set. BCF, 2D and 3D markers show the type texture, on white for BCF and black otherwise.
    /// Any other type hides both indicators.
    /// </summary>
    void RefreshTypeIdentification()
    {
        var type = MarkersHelper.GetIdentificationType(data);
        if (type == IssueTypeIdentification.CLASH)
        {
            clashIdentificator.setEnabled(true);
            clashIcon.Style.normal.background = data.rclash != null ? clashNewTex : clashOldTex;
            Identificator3d2d.setEnabled(false);
        }
        else
        {
            clashIdentificator.setEnabled(false);
            if (type == IssueTypeIdentification.BCF)
            {
                Identificator3d2d.setEnabled(true);
                typeTextureElement.backgroundColor = Color.white;
                typeTextureElement.Style.normal.background = typeTextureFromBCF;
            }
            else if (type == IssueTypeIdentification.TWO_D)
            {
                Identificator3d2d.setEnabled(true);
                typeTextureElement.backgroundColor = Color.black;
                typeTextureElement.Style.normal.background = typeTexture2d;
            }
            else if (type == IssueTypeIdentification.THREE_D)
            {
                Identificator3d2d.setEnabled(true);
                typeTextureElement.backgroundColor = Color.black;
                typeTextureElement.Style.normal.background = typeTexture3d;
            }
            else
            {
                Identificator3d2d.setEnabled(false);
            }
        }
    }

    /// <summary>
    /// The clash-group toggle shows only for clash markers in NORMAL mode. The selected-names count
    /// is nonzero only for non-clash markers in NORMAL mode, and a missing selectionNames or Items
    /// list counts as 0. Each mode enables its own button, with MULTI_EDIT and METATAG sharing one;
    /// in NORMAL no button is enabled and btn stays null.
    /// </summary>
    public void RefreshSelectedState()
    {
        var state = elem.curState;
        var marker = elem.markerComponent.selectedData;

        clashGroupToggle.IsVisible = MarkersHelper.HasClashes(marker) && state == MarkerElement2.State.NORMAL;
        var selectedNamesCount = 0;
        if (!MarkersHelper.HasClashes(marker) && state == MarkerElement2.State.NORMAL)
        {
            selectedNamesCount = marker.selectionNames?.Items?.Count ?? 0;
        }
        openSelectedNames.SetState(selectedNamesCount);
        deleteBtn.enabled = state == MarkerElement2.State.DELETE;
        selectBtn.enabled = state == MarkerElement2.State.EXPORT;
        selectMultipleBtn.enabled = state == MarkerElement2.State.MULTI_EDIT || state == MarkerElement2.State.METATAG;
        ToggleButton btn = null;
        switch (state)
        {
            case MarkerElement2.State.DELETE:
                btn = deleteBtn;
                break;
            case MarkerElement2.State.EXPORT:
                btn = selectBtn;
                break;
            case MarkerElement2.State.MULTI_EDIT:
            case MarkerElement2.State.METATAG:
                btn = selectMultipleBtn;
                break;
        }

        if (btn != null)
        {
            // State 1 or 0 mirrors isSelected. The passive look marks rows that this mode will not
            // let be selected.
            btn.CurrentState = elem.isSelected ? 1 : 0;
            btn.Passive = !elem.canSelect;
        }
    }

    /// <summary>
    /// Reads the cached record, so Refresh must have run with the current data first.
    /// </summary>
    public void UpdateView()
    {
        var isNew = MarkersHelper.IsNew(data);
        var isClosed = data.Status == vim.Marker.StatusEnum.Closed;
        this.SetView(isNew, isClosed, elem.highlight, MarkersHelper.IsOffline(data), MarkersHelper.IsDeadline(data));
    }

    private void OnSelectClick()
    {
        if (onSelectClick != null)
        {
            onSelectClick();
        }
    }

    /// <summary>
    /// Only shift-clicks act. In NORMAL mode a shift-click counts as a plain area click; in any
    /// other mode it raises onAreaSelectShiftClicked.
    /// </summary>
    private void AreaDetailClicked(EventWrapper e)
    {
        if (!e.Modifiers.Has(EventModifiers.Shift))
            return;

        if (elem.curState == MarkerElement2.State.NORMAL)
        {
            AreaClicked();
            return;
        }

        this.onAreaSelectShiftClicked?.Invoke();
    }

    private void AreaClicked()
    {
        onAreaClicked();
    }

    private void AreaDoubleClicked()
    {
        onAreaDoubleClicked();
    }

    private void ClashGroupBtn_clickCallback()
    {
        if (onClashGroupClicked != null)
        {
            onClashGroupClicked();
        }
    }

    /// <summary>
    /// A STRONG highlight overrides the closed colour on labels and turns the background backBlue.
    /// WEAK and STRONG both show the highlight borders. The clash toggle's colour uses the closed
    /// colour for closed issues regardless of highlight.
    /// </summary>
    private void SetView(bool isNew, bool closedIssue, MarkerElement2.eHighlight highlight, bool isOffline, bool isDeadline)
    {
        offlineElements.ForEach(e=>e.setEnabled(isOffline));
        
        var isHighlighted = highlight == MarkerElement2.eHighlight.STRONG;
        deadlineIndicatorContainer.setEnabled(isDeadline);
        newIndicatorContainer.enabled = isNew;
        var labelColor = (closedIssue && !isHighlighted) ? closedColor : Color.black;
        labelNum.labelColor = labelColor;
        labelWho.labelColor = labelColor;
        text.labelColor = labelColor;

        var notifLabelColor = closedIssue ? closedColor : Color.black;
        // The notification background uses base_blue for new markers and notificationGreen
        // otherwise.
        notificationBackground.backgroundColor = isNew ? ColorsDef.base_blue : ColorsDef.notificationGreen;

        markerBackground.backgroundColor = isHighlighted ? backBlue : Color.white;

        clashGroupToggle.SetState(elem.isClashGroupOpened, notifLabelColor, MarkersHelper.GetClashesCount(elem.markerComponent.selectedData), StampsHelper.IsStamp(elem.markerComponent.selectedData));
        
        var isVisibleH = !(highlight == MarkerElement2.eHighlight.NONE);
        highlightBordersContainer.setEnabled(isVisibleH);
        
        // Recomputes the container rect after children were enabled or disabled above.
        container.refreshRect();
    }

    /// <summary>
    /// Reused only for measuring the title height in RefreshData.
    /// </summary>
    private GUIContent guiContent = new GUIContent();
}
