/*
 * Main cell of a search-set row, showing its name, a file or folder icon, indentation and an
 * expand arrow. Awake connects the arrow button and the click, double-click and right-click areas
 * to public events. Update raises OnTick every frame. Selection and drag mode are stored as flags
 * and combined into one visual state. A coroutine can blink the background when the row is
 * created, and BeforeRelease stops that blink so a recycled cell does not keep animating.
 */
using System;
using System.Collections;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetElementMain : ui6.BaseView5
{
    [SerializeField]
    private LayoutElement leftSpace;

    public Text Name;

    [SerializeField]
    private Image Icon;

    [SerializeField]
    private Image arrowDown;

    [SerializeField]
    private Image arrowRight;

    [SerializeField]
    private ToggleActive5 arrowToggle;

    [SerializeField]
    private Button arrowButton;

    [SerializeField]
    private RightClickArea rightClickArea;

    [SerializeField]
    private DoubleClickButton clickArea;

    [SerializeField]
    private Sprite fileIcon;

    [SerializeField]
    private Sprite directoryIcon;

    [SerializeField]
    private MultiStateButton6 multiState;

    public SelInspector.ButtonStateController ButtonStateController;

    /// <summary>
    /// Both properties return the same thisContainer value, which Awake sets from this transform.
    /// </summary>
    [HideInInspector] public RectTransform rectTransform { get { return thisContainer; } }
    public RectTransform RectTransform { get { return thisContainer; } }
    public RectTransform ClickAreaRT { get; private set; }

    public event System.Action OnExpandClick;
    public event System.Action OnRightClick;
    public event System.Action OnClick;
    public event System.Action OnDoubleClick;
    public event System.Action OnTick;

    bool isSelected = false;
    bool isDragged = false;

    void Awake()
    {
        thisContainer = this.transform as RectTransform;
        arrowButton.onClick.AddListener(arrowButton_ClickHandler);
        rightClickArea.onRightClick += rightClickHandler;
        clickArea.onClick.AddListener(ClickArea_ClickHandler);
        clickArea.onDoubleClick.AddListener(ClickArea_DoubleClickHandler);
        ClickAreaRT = clickArea.transform as RectTransform;
    }

    public ColorToggle5 animationBack;

    [NonSerialized]
    Coroutine creatingAnimationCrt;

    public void PlayCreatingAnimation()
    {
        // A running blink is stopped first, so two coroutines never toggle the same background at
        // once.
        if (creatingAnimationCrt != null)
            StopAnimation();
        creatingAnimationCrt = StartCoroutine(PlayCreatingAnimationCrt(animationBack, 0.6f, 0.13f));
    }

    IEnumerator PlayCreatingAnimationCrt(ColorToggle5 toggle, float duration, float delta)
    {
        // Each tick is one off-then-on cycle lasting two delays. With duration 0.6 and delta 0.13,
        // tickDelta is 0.26 and tickCount rounds 0.47/0.26 ≈ 1.81 up to 2. Two ticks plus the
        // final delay make the blink last 0.65 seconds.
        float tickDelta = 2 * delta;
        int tickCount = Mathf.RoundToInt((duration - delta) / tickDelta);

        toggle.SetState(true);
        for (int i = 0; i < tickCount; i++)
        {
            yield return new WaitForSeconds(delta);
            toggle.SetState(false);
            yield return new WaitForSeconds(delta);
            toggle.SetState(true);
        }
        yield return new WaitForSeconds(delta);
        // StopAnimation clears the coroutine handle and leaves the background off.
        StopAnimation();
    }

    void Update()
    {
        OnTick?.Invoke();
    }

    void ClickArea_ClickHandler()
    { OnClick?.Invoke(); }

    void ClickArea_DoubleClickHandler()
    { OnDoubleClick?.Invoke(); }

    void arrowButton_ClickHandler()
    { OnExpandClick?.Invoke(); }

    void rightClickHandler()
    { OnRightClick?.Invoke(); }

    public void SetData(SearchSetRowPresenter data)
    {
        Name.text = data.Name;
        // The child count matters only for folders: a folder shows the expand arrow when it has at
        // least one child, and a file never does.
        UpdateIcon(data.IsFolder, data.isShared, data.children.Count);
    }

    public void UpdateIcon(bool isFolder, bool isShared, int childCount)
    {
        if (isFolder)
        {
            Icon.sprite = directoryIcon;
            arrowToggle.gameObject.SetActive(childCount > 0);
        }
        else
        {
            Icon.sprite = fileIcon;
            arrowToggle.gameObject.SetActive(false);
        }
    }

    public void SetIsOpenState(bool value)
    {
        if (value)
        {
            arrowDown.gameObject.SetActive(true);
            arrowRight.gameObject.SetActive(false);
        }
        else
        {
            arrowDown.gameObject.SetActive(false);
            arrowRight.gameObject.SetActive(true);
        }
    }

    public void SetLevel(int level)
    {
        // Indentation is 8 units per hierarchy level; for example, level 3 gives a minimum width
        // of 24.
        leftSpace.minWidth = level * 8;
    }

    public void SetArrowVisible(bool value)
    {
        arrowToggle.gameObject.SetActive(value);
    }

    public void SetName(string name)
    {
        Name.text = name;
    }


    public void SetIsSelected(bool value)
    {
        isSelected = value;
        Refresh();
    }

    public void SetIsDraggedMode(bool value)
    {
        isDragged = value;
        Refresh();
    }

    void Refresh()
    {
        // Selected wins over dragged: the state is 1 when selected, otherwise 2 in drag mode,
        // otherwise 0.
        multiState.SetState(isSelected ? 1 : (isDragged ? 2 : 0));
    }

    public void SetInnactive()
    {
        // State 3 is set directly and not stored, so the next SetIsSelected or SetIsDraggedMode
        // call replaces it.
        multiState.SetState(3);
    }

    public override void BeforeRelease()
    {
        base.BeforeRelease();
        StopAnimation();
    }

    private void StopAnimation()
    {
        if (creatingAnimationCrt != null)
        {
            StopCoroutine(creatingAnimationCrt);
            creatingAnimationCrt = null;
        }
        animationBack.SetState(false);
    }

    System.Action<string> onEndRename;
    SearchSetPickerData currentData;
}
