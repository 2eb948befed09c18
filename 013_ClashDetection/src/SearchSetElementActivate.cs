/*
 * Row cell with an activation button, icons and a problem tooltip for one search set. Awake
 * connects the button, the click area and both right-click areas to this cell's own events. Each
 * setter stores one flag and then reruns only the refresh methods that read it. Icons, tooltip and
 * button state are therefore rebuilt from all stored flags together, not from the last call alone.
 */
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetElementActivate : ui6.BaseView5
{
    [SerializeField]
    private MultiStateButton6 multiStyle;

    [SerializeField]
    private GameObject warningIcon;

    [SerializeField]
    private GameObject isSharedIcon_ShareMode;

    [SerializeField]
    private GameObject isSharedIcon;

    [SerializeField]
    private StaticTooltip staticTooltip;

    [SerializeField]
    private Button clickArea;

    [SerializeField]
    private Image arrowIcon;

    [SerializeField]
    private RectTransform iconLayout;

    [SerializeField]
    private RightClickArea rightClickArea;

    [SerializeField]
    private RightClickArea activateAreaRightClick;

    public RectTransform rectTransform
    {
        get { return thisContainer; }
    }

    public event System.Action OnActivateClick;
    public event System.Action OnClick;
    public event System.Action OnRightClick;

    private bool isSelected = false;
    private bool isInnactive = false;
    private bool isBroken = false;
    private bool isShared = false;
    private bool isShareMode = false;

    void Awake()
    {
        multiStyle.OnClick.AddListener(() => { OnActivateClick(); });
        clickArea.onClick.AddListener(() => { OnClick?.Invoke(); });
        thisContainer = this.transform as RectTransform;
        rightClickArea.onRightClick += () => { OnRightClick?.Invoke(); };
        activateAreaRightClick.onRightClick += () => { OnRightClick?.Invoke(); };
    }

    public void SetIsShared(bool value)
    {
        isShared = value;
        RefreshIcons();
    }

    public void SetIsShareMode(bool value)
    {
        isShareMode = value;
        RefreshStaticTooltipEnableState();
        RefreshIcons();
    }

    public void SetIsSelected(bool value)
    {
        isSelected = value;
        RefreshMultiState();
    }

    public void SetInnactive(bool value)
    {
        isInnactive = value;
        RefreshMultiState();
    }

    void RefreshMultiState()
    {
        // Selected wins over inactive: the state is 1 when selected, otherwise 2 when inactive,
        // otherwise 0. For example, selected and inactive both true gives 1.
        multiStyle.SetState(isSelected ? 1 : (isInnactive ? 2 : 0));
    }

    public void SetIsBroken(bool value, string problem)
    {
        isBroken = value;
        RefreshStaticTooltipEnableState();
        staticTooltip.SetText(problem);
        RefreshIcons();
    }

    void RefreshStaticTooltipEnableState()
    {
        // The tooltip that carries the problem text is enabled only for a broken row outside share
        // mode.
        staticTooltip.enabled = !isShareMode && isBroken;
    }

    void RefreshIcons()
    {
        // In share mode only the share-mode shared icon can appear. Outside share mode, isBroken
        // chooses between the arrow and the warning icon, and isShared drives the plain shared
        // icon.
        isSharedIcon_ShareMode.SetActive(isShareMode && isShared);
        arrowIcon.gameObject.SetActive(!isShareMode && !isBroken);
        warningIcon.SetActive(!isShareMode && isBroken);
        isSharedIcon.SetActive(!isShareMode && isShared);
    }
}
