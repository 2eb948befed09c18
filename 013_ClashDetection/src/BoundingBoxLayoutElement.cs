/*
 * Resizes its own RectTransform to the bounding box of its direct children's rects, acting in
 * Unity's UI layout as both a layout element that reports sizes and a layout group that applies
 * them. The calculation passes measure the children into preferredSize, and the set passes write
 * the capped preferredWidth and preferredHeight back. Lifecycle and hierarchy callbacks mark the
 * layout for rebuild so the size follows the children.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
public class BoundingBoxLayoutElement : MonoBehaviour, ILayoutElement, ILayoutGroup, ILayoutController
{
    #region Inspector

    [SerializeField] private int _layoutPriority = 1;
    /// <summary>
    /// Negative values leave the minimum unset, since Unity's layout utility skips negative layout
    /// properties.
    /// </summary>
    [SerializeField] private Vector2 _minSize = new Vector2(-1f, -1f);
    [SerializeField] private Vector2 _preferredSizeLimit = new Vector2(-1f, -1f);
    [Header("ReadOnly"), SerializeField, System.ComponentModel.ReadOnly(true)] private Vector2 preferredSize;

    #endregion

    public float minWidth   => _minSize.x;
    public float minHeight  => _minSize.y;
    public int layoutPriority => _layoutPriority;

    public float flexibleWidth => -1;
    public float flexibleHeight => -1;

    private RectTransform rectTransform;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    public void CalculateLayoutInputHorizontal()
    {
        preferredSize = GetChildrenBoundingBoxSize();
    }

    public void CalculateLayoutInputVertical()
    {
        preferredSize = GetChildrenBoundingBoxSize();
    }

    private Vector2 GetChildrenBoundingBoxSize()
    {
        // The box starts as a zero-size box at the origin, so the local origin is always inside
        // it.
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        for (int i = 0; i < rectTransform.childCount; i++)
        {
            // Every child must be a RectTransform, otherwise the cast throws InvalidCastException.
            var childRectTransform = (RectTransform)rectTransform.GetChild(i);
            // Uses rect positions offset by each child's local position; scale is not included.
            var childOffset = (Vector2)childRectTransform.localPosition;
            bounds.Encapsulate(childOffset + childRectTransform.rect.position);
            bounds.Encapsulate(childOffset + childRectTransform.rect.position + childRectTransform.rect.size);
        }

        // Example: one child at localPosition (100, 0) with rect position (0, 0) and size (50, 50)
        // adds corners (100, 0) and (150, 50); with the origin included the size is (150, 50).
        return bounds.size;
    }
    #region Set Dirty triggers
    private void OnEnable() => SetDirty();
    private void OnTransformParentChanged() => SetDirty();
    private void OnDisable() => SetDirty();
    private void OnDidApplyAnimationProperties() => SetDirty();
    private void OnBeforeTransformParentChanged() => SetDirty();
    private void OnRectTransformDimensionsChange() => SetDirty();
    private void OnTransformChildrenChanged() => SetDirty();

    private void SetDirty()
    {
        if (!enabled)
            return;

        LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
    }
    #endregion
    public void SetLayoutHorizontal()
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
    }

    public void SetLayoutVertical()
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
    }

    /// <summary>
    /// Example: a limit of 200 on x with a measured 350 gives 200, and a limit of -1 returns the
    /// measured 350.
    /// </summary>
    public float preferredWidth => _preferredSizeLimit.x >= 0 && preferredSize.x > _preferredSizeLimit.x ? _preferredSizeLimit.x : preferredSize.x;
    public float preferredHeight => _preferredSizeLimit.y >= 0 && preferredSize.y > _preferredSizeLimit.y ? _preferredSizeLimit.y : preferredSize.y;
}
