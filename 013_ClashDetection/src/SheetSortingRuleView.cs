/*
 * Row widget for one sort condition. It shows the parameter name and an ascending or descending
 * label, raises events for its remove and direction buttons, shows a top or bottom drop line, and
 * answers pointer hit tests. Each hit test first converts the pointer with AdoptUIToScreen.
 */
using System;
using static DocumentsGallery;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class SheetSortingRuleView : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private RectTransform dragAndDropArea;
    [SerializeField] private Text nameCaption;
    [SerializeField] private Button buttonRemove;
    [SerializeField] private Button toggleAscending;
    [SerializeField] private Text AscendingText;
    [SerializeField] private GameObject topDropLine;
    [SerializeField] private GameObject bottomDropLine;

    public event Action OnRemoveClicked;
    public event Action OnToggleAscendingClicked;
    
    public enum eDropPosition
    {
        Top,
        Bot,
        None
    }

    private void Awake()
    {
        buttonRemove.onClick.AddListener(() => OnRemoveClicked?.Invoke());
        toggleAscending.onClick.AddListener(() => OnToggleAscendingClicked?.Invoke());
    }

    public void SetPosition(float x, float y)
    {
        // Y is negated, so a list offset of 66 places the row at anchored y -66.
        rectTransform.anchoredPosition = new Vector2(x, -y);
    }

    public void Refresh(SortingCondition rule)
    {
        nameCaption.text = rule.parameter;
        AscendingText.text = (rule.accending ? UserText.AscendingSort : UserText.DescendingSort);
    }

    /// <summary>
    /// None hides both lines.
    /// </summary>
    public void RefreshDropLine(eDropPosition pos)
    {
        bottomDropLine.SetActive(pos == eDropPosition.Bot);
        topDropLine.SetActive(pos == eDropPosition.Top);
    }

    public bool IsDragStartHandled(Vector2 mouse)
    {
        return RectTransformUtility.RectangleContainsScreenPoint(dragAndDropArea, UnityHelpers.AdoptUIToScreen(mouse));
    }

    public bool IsDragHandled(Vector2 mouse)
    {
        return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, UnityHelpers.AdoptUIToScreen(mouse));
    }

    /// <summary>
    /// With a top pivot and unit scale this threshold is the row's middle. For example, position y
    /// 500 and height 33 give 483.5, so a pointer at y 490 counts as higher.
    /// </summary>
    public bool IsMouseYHigher(Vector2 mouse)
    {
        float groupY = rectTransform.position.y - rectTransform.rect.height / 2f;
        mouse = UnityHelpers.AdoptUIToScreen(mouse);
        return mouse.y > groupY;
    }
}
