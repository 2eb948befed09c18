/*
 * Resizes an extended iGUI scroll view to fit its visible items, with optional per-axis fitting, a
 * minimum size and a maximum visible size. Start zeroes the scroll area and requests a deferred
 * refresh, which Update performs once the view is visible; rect refreshes of the view trigger
 * Refresh directly. Refresh sets the scroll area to the full content size, caps the visible size
 * by maximalSize, and asks the parent container to relayout when either axis changed.
 */
using iGUI;
using UnityEngine;
using config;

namespace ui.common
{
  [RequireComponent (typeof (iGUIScrollViewExtented))]
  public sealed class ui3ScrollContentSizeFitter : MonoBehaviour
  {
    [SerializeField]
    bool fitByX = true;
    [SerializeField]
    bool fitByY = true;
    [SerializeField]
    Vector2 maximalSize;
    [SerializeField]
    Vector2 minimalSize;
    iGUIScrollViewExtented holder;
    void Awake ()
    {
      Initialize ();
    }
    void Initialize ()
    {
      holder = GetComponent<iGUIScrollViewExtented> ();
      // Every rect refresh of the view re-measures its content.
      holder.OnRectRefreshed += () => Refresh ();
    }
    void Start ()
    {
      ResetView ();
    }
    bool _doesNeedRefresh;
    void FireRepaintRequest ()
    {
      _doesNeedRefresh = true;
    }
    void Update ()
    {
      // A pending refresh stays queued while the view is hidden and runs once it becomes visible.
      if (!iGUIHelper.IsVisible (holder))
        return;
      
      if (_doesNeedRefresh)
      {
        Refresh ();
        _doesNeedRefresh = false;
      }
    }
    void ResetView ()
    {
      // Zeroing the area makes the next Refresh see a change and resize.
      holder.areaWidth = 0f;
      holder.areaHeight = 0f;
      FireRepaintRequest ();
    }
    [ContextMenu("Refresh")]
    bool Refresh ()
    {
      if (!iGUIHelper.IsVisible (holder))
        return false;
      
      var needRelayout = false;
      
      // calculate target dimension
      var contentWidth = ContentWidth;
      
      // The area takes the full content width while the visible width is capped: content 500 with
      // maximalSize.x 300 shows 300 and scrolls the rest; a zero maximum means no cap.
      if (!Mathf.Approximately (holder.areaWidth, contentWidth))
      {
        holder.areaWidth = contentWidth;
        holder.positionAndSize.width = maximalSize.x > 0f ? Mathf.Min (maximalSize.x, contentWidth) : contentWidth;
        needRelayout = true;
      }
      
      // calculate target dimension
      var contentHeight = ContentHeight;
      
      if (!Mathf.Approximately (holder.areaHeight, contentHeight))
      {
        holder.areaHeight = contentHeight;
        holder.positionAndSize.height = maximalSize.y > 0f ? Mathf.Min (maximalSize.y, contentHeight) : contentHeight;
        needRelayout = true;
      }
      
      if (needRelayout)
      {
        RefreshLayout ();
        // Parent relayout happens only when a size changed, and the approximate checks stop a
        // repeat once sizes settle.
        RefreshParentLayout ();
      }
      
      return needRelayout;
    }
    void RefreshLayout ()
    {
    }
    void RefreshParentLayout ()
    {
      holder.container.refreshRect ();
    }
    float ContentWidth
    {
      get
      {
        if (holder == null)
        {
          return 0f;
        }
        
        // With fitting off the current area width is returned, so Refresh sees no change on this
        // axis.
        if (!fitByX)
        {
          return holder.areaWidth;
        }

        var count = 0;
        float preferredWidth = holder.margin.left + holder.margin.right
                             + holder.padding.left + holder.padding.right;
        
        for (var i = 0; i < holder.itemCount; i++)
        {
          var child = holder.items [i];
          // Missing, inactive and layout-ignored items take no space and no spacing.
          if (child == null || !child.isActiveAndEnabled)
          {
            continue;
          }
          
          var layout = child.GetComponent<ui3ElementLayout> ();
          if (layout != null && layout.ignore)
            continue;
          
          count++;
          var width = child.rect.width;
          preferredWidth += width;
        }

        if (count > 0)
        {
          // Each counted item adds left spacing and the gaps between them add right spacing: 3
          // items 100 wide with 5 on each side give 300 + 15 + 10 = 325.
          var childSpace = holder.itemsMargin.left * count + holder.itemsMargin.right * (count - 1);
          preferredWidth += childSpace;
        }
        
        return Mathf.Max (minimalSize.x, preferredWidth);
      }
    }
    float ContentHeight
    {
      get
      {
        if (holder == null)
        {
          return 0f;
        }
        
        if (!fitByY)
        {
          return holder.areaHeight;
        }

        var count = 0;
        float preferredHeight = holder.margin.top + holder.margin.bottom
                              + holder.padding.top + holder.padding.bottom;

        for (var i = 0; i < holder.itemCount; i++)
        {
          var child = holder.items [i];
          if (child == null || !child.isActiveAndEnabled)
          {
            continue;
          }
          
          var layout = child.GetComponent<ui3ElementLayout> ();
          if (layout != null && layout.ignore)
            continue;
          
          count++;
          var height = child.rect.height;
          preferredHeight += height;
        }

        if (count > 0)
        {
          // Same spacing rule as the width: top per item, bottom per gap between items.
          preferredHeight += holder.itemsMargin.top * count + holder.itemsMargin.bottom * (count - 1);
        }
        
        return Mathf.Max (minimalSize.y, preferredHeight);
      }
    }
    void OnValidate ()
    {
      if (holder == null)
        Initialize ();
    }
    /// <summary>
    /// Measures with the minimum cleared, then stores the resulting visible size as the new
    /// minimum.
    /// </summary>
    [ContextMenu("Refresh and update minimal size")]
    void RefreshAndUpdateMinimalSize ()
    {
      if (holder == null)
        Initialize ();
      minimalSize.x = 0f;
      minimalSize.y = 0f;
      Refresh ();
      minimalSize.x = holder.positionAndSize.width;
      minimalSize.y = holder.positionAndSize.height;
    }
  }
}
