/*
 * Renders a long vertical list by keeping views only for rows near the viewport. It does this by
 * giving each unfiltered element a fixed-height slot and spawning or releasing a pooled view per
 * element. Start must run first, because it caches the scroll transforms, creates the item pool
 * and derives the render margin. LinkList, SetDirty and setting IsActive to true raise
 * listIsDirty. Update then calls RefreshElementsVisibility at once, or otherwise at most once per
 * updateInterval and only if the scroll position moved. FocusOnElement and ShowElement scroll a
 * row into view and mark the list dirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lets callers drive a controller through its model type alone, without knowing the view type.
/// </summary>
public abstract class ReusableItemControllerBase<T> : MonoBehaviour {
  public abstract bool IsActive { get; set; }
  public abstract void LinkList(List<T> pElems);
  public abstract void SetDirty();
  public abstract void Release();
}

public class ReusableItemController5<M, V> : ReusableItemControllerBase<M> where M : IViewModel5<V> where V : Component, IView5 {
  [SerializeField]
  protected int startingPool = 10;
  [SerializeField]
  protected int extraRowsCount = 2;
  [SerializeField]
  protected float updateInterval = 0.2f;
  [SerializeField]
  protected float elemHeight = 48f;

  [NonSerialized]
  private bool isEnabled;

  [SerializeField]
  protected ScrollRect scrollView;

  protected List<M> elements = new List<M>();
  private RectTransform content;
  private RectTransform scrollViewTransform;

  [SerializeField]
  protected V itemPrefab;

  [SerializeField]
  private bool listIsDirty;

  [SerializeField]
  protected int top;
  [SerializeField]
  protected int bottom;
  [SerializeField]
  protected int spacing;

  float lastUpdatePosition = -1f;
  private float scrollCurrentTime;
  float renderDistance = 100f;


  protected virtual void Start() {
    scrollViewTransform = scrollView.transform as RectTransform;
    content = scrollView.content;

    itemPrefab.gameObject.CreatePool(startingPool);

    // Extra margin kept rendered above and below the viewport, for example 2 rows * 48 = 96 units.
    renderDistance = extraRowsCount * elemHeight;
  }

  /// <summary>
  /// Calculate full content height for the given number of elements
  /// </summary>
  public float GetHeightForXElements(int elements) {
    // Example: 3 elements, top 10, bottom 10, elemHeight 48, spacing 4 gives 20 + 144 + 8 = 172.
    // With 0 elements the spacing term turns negative (top + bottom - spacing).
    return top + bottom + (elements * elemHeight) + ((elements - 1) * spacing);
  }

  public override bool IsActive {
    get { return isEnabled; }
    // Turning the list on marks it dirty, so the next Update repaints even if the scroll position
    // has not changed.
    set {
      isEnabled = value;
      if (isEnabled) {
        SetDirty();
      }
    }
  }

  public override void LinkList(List<M> pElems) {
    // Keeps the caller's list reference, so later edits to that list appear only after another
    // SetDirty.
    elements = pElems;
    SetDirty();
  }

  public override void SetDirty() {
    listIsDirty = true;
  }

  public override void Release() {
    foreach (var elem in elements) {
      elem.Release();
    }
  }

  protected virtual void Update() {
    if (!isEnabled) {
      return;
    }

    scrollCurrentTime -= Time.deltaTime;

    // Counts down so that a clean list is refreshed at most once per updateInterval seconds.
    if (listIsDirty || scrollCurrentTime <= 0f) {
      scrollCurrentTime = updateInterval;

      float currentPosition = scrollView.verticalNormalizedPosition;

      if (!listIsDirty && Math.Abs(lastUpdatePosition - currentPosition) < 0.0001f) {
        return;
      }

      // Clamps an elastic overscroll position back into 0..1 before it is recorded.
      if (currentPosition < 0f || currentPosition > 1f) {
        scrollView.verticalNormalizedPosition = Mathf.Clamp01(currentPosition);
      }

      lastUpdatePosition = scrollView.verticalNormalizedPosition;

      RefreshElementsVisibility();
    }
  }

  public void FocusOnElement(M elem) {
    int indx = 0;
    bool found = false;

    // Uses reference equality and counts only unfiltered rows before the match, which gives the
    // element's visible row index. Nothing happens if the element is not in the list.
    for (var i = 0; i < elements.Count; i++) {
      if ((object)elements[i] == (object)elem) {
        found = true;
        break;
      }
      if (!elements[i].isFiltered) {
        indx++;
      }
    }

    if (found) {
      ShowElement(indx);
    }
  }

  public void ShowElement(int indx) {
    StartCoroutine(ShowElementCrt(indx));
  }

  private IEnumerator ShowElementCrt(int indx) {
    yield return null;
    var top = UIHelper.TopOffset(scrollView);
    var h = scrollView.viewport.rect.height;
    var bottom = top + h;

    // The field top (padding) is used here, not the local top. Example: indx 2, top 10, elemHeight
    // 48, spacing 4 gives 10 + 96 + 8 = 114.
    var elemTop = this.top + (indx * elemHeight) + (spacing * indx);
    var elemBottom = elemTop + elemHeight;

    // Scrolls as little as possible: it aligns the row to the viewport top if the row is above it,
    // or to the bottom if below, and leaves a visible row alone.
    if (elemTop < top) {
      SetTopOffsetNow(elemTop);
    } else if (elemBottom > bottom) {
      SetTopOffsetNow(elemBottom - h);
    }
    // Forces a refresh so views are spawned for rows that just came into view.
    SetDirty();
  }

  public void SetTopOffsetNow(float offset) {
    UIHelper.SetTopOffset(scrollView, scrollViewTransform, offset);
  }

  public float GetBottomOffset() {
    return UIHelper.BottomOffset(scrollView, scrollViewTransform);
  }

  public void SetBottomOffset(float offset) {
    UIHelper.SetBottomOffset(scrollView, scrollViewTransform, offset);
  }

  public float GetContentHeight() {
    return content.sizeDelta.y;
  }

  private void RefreshElementsVisibility() {
    var top = UIHelper.TopOffset(scrollView);
    // Window in offset units that covers the viewport plus renderDistance on both sides.
    var minVisible = top - renderDistance;
    var maxVisible = top + scrollViewTransform.rect.height + renderDistance;

    // Slots start after the bottom padding value, and spacing is added only between consecutive
    // unfiltered rows.
    var currentOffset = (float)bottom;

    var isFirst = true;
    foreach (var elem in elements) {
      // A filtered element loses its view and takes no slot.
      if (elem.isFiltered) {
        elem.Release();
        continue;
      }
      if (!isFirst) {
        currentOffset += spacing;
      }

      var startY = currentOffset;
      var endY = currentOffset + elemHeight;

      // Rows wholly outside the window give their view back to the pool, and rows inside it get
      // spawned or moved to startY.
      if (endY < minVisible || startY > maxVisible) {
        elem.Release();
      } else {
        elem.Repaint(itemPrefab, content, startY);
      }

      currentOffset = endY;
      isFirst = false;
    }

    var height = currentOffset + this.top;

    var rebuild = false;

    content.sizeDelta = new Vector2(content.sizeDelta.x, height);
    // Content shorter than the viewport is snapped back to position 0.
    if (scrollViewTransform.rect.height > content.sizeDelta.y) { // fit on a single screen
      // here ugly resetting anchoredPosition because this unholy bastard UI doesn't do it itself
      var old = content.anchoredPosition;
      content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
      if (old != content.anchoredPosition) {
        Debug.LogError("new rebuild");
        rebuild = true;
      }
    }

    // Content scrolled a full viewport height or more, or scrolled past its own height, is also
    // reset to 0.
    var rebuild1 = -content.anchoredPosition.y >= scrollView.viewport.rect.height; // Content overscroll at bottom
    var rebuild2 = -content.anchoredPosition.y + height <= 0f; // Content underscroll
    if (rebuild1 || rebuild2) {
      var old = content.anchoredPosition;
      content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
      if (old != content.anchoredPosition) {
        Debug.LogError("new rebuild 2 " + rebuild1 + " " + rebuild2);
        rebuild = true;
      }
    }
    // Stays dirty only when a reset moved the content, so the next Update refreshes again straight
    // away.
    listIsDirty = rebuild;
  }
}
