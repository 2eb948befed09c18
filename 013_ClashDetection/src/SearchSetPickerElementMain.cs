/*
 * Draws one row of the search set picker: a toggle, an expand arrow, a type icon, an indent and
 * the name. Awake forwards the Unity button callbacks to plain C# events, which
 * SearchSetPickerData subscribes to, and the Set methods only change visuals.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using ui5;

public class SearchSetPickerElementMain : BaseView5 {

    [SerializeField]
    private ColorToggleInteractable5 toggleStyle;
    [SerializeField]
    private Button toggleButton;
    [SerializeField]
    private Button expandBtn;
    [SerializeField]
    private DoubleClickButton clickArea;
    [SerializeField]
    private GameObject arrowOpened;
    [SerializeField]
    private GameObject arrowClosed;
    [SerializeField]
    private LayoutElement hierarchyLevelElt;
    [SerializeField]
    private MultiStateButton6 multistyle;

    public Text Name;
    [SerializeField]
    private GameObject arrowObj;
    [SerializeField]
    private Image iconImg;
    [SerializeField]
    private Sprite file;
    [SerializeField]
    private Sprite folder;


    /// <summary>
    /// Returns the container assigned in Awake, so it is set only after Awake has run.
    /// </summary>
    public RectTransform rectTransform { get { return thisContainer; } }

    public event Action OnClick;

    public event Action OnDoubleClick;

    public event Action OnExpandBtnClick;

    public event Action OnToggleBtnClicked;
    private void Awake() {
        expandBtn.onClick.AddListener(() => {
            OnExpandBtnClick?.Invoke();
        });
        clickArea.onClick.AddListener(() => {
            OnClick?.Invoke();
        });
        clickArea.onDoubleClick.AddListener(() => {
            OnDoubleClick?.Invoke();
        });
        toggleButton.onClick.AddListener(() => {
            OnToggleBtnClicked?.Invoke();
        });
        thisContainer = transform as RectTransform;
    }

    public void SetIsToggleEnabled(bool value) {
        toggleButton.gameObject.SetActive(value);
    }

    public void SetIsSelectable(bool value) {
        clickArea.button.interactable = value;
    }

    public void SetName(string name) {
        Name.text = name;
    }

    public void SetIsSelected(bool value) {
        // The multi-state style goes to state 1 when selected and 0 otherwise; the toggle style
        // follows the same flag.
        multistyle.SetState(value ? 1 : 0);
        toggleStyle.SetState(value);
    }

    /// <summary>
    /// Exactly one of the two arrow objects is active at a time.
    /// </summary>
    public void SetIsOpen(bool value) {
        if (value) {
            arrowOpened.SetActive(true);
            arrowClosed.SetActive(false);
        } else {
            arrowClosed.SetActive(true);
            arrowOpened.SetActive(false);
        }
    }

    public void SetLevel(int level) {
        // The indent grows by 8 units per level, the same step RecalcWidth adds to the row width:
        // level 3 gives 24.
        hierarchyLevelElt.minWidth = level * 8f;
    }

    /// <summary>
    /// Also hides the arrow, so SetArrowIsVisible must be called afterwards for a folder that has
    /// children.
    /// </summary>
    public void SetIsFolder(bool isFolder) {
        iconImg.sprite = isFolder ? folder : file;
        SetArrowIsVisible(false);
    }

    public void SetArrowIsVisible(bool value) {
        arrowObj.SetActive(value);
    }
}
