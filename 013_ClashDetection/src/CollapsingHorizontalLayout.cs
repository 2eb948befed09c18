/*
 * Shows as many collapsable elements as fit into the holder's width, taking them in ascending
 * order after the minWidth of every fixed element. It recomputes only when the holder's width
 * changes or forceRefresh is ticked.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class CollapsingHorizontalLayout : MonoBehaviour
{
    [SerializeField]
    private RectTransform              holder;

    [SerializeField]
    private List<CollapsableElement>   collapsableElements = new List<CollapsableElement>();

    [SerializeField]
    private List<LayoutElement>        fixedElements = new List<LayoutElement>();

    private float                      lastWidth;

    [SerializeField]
    private bool                       forceRefresh;

    private void Awake()
    {
        // Sorted once here, so changing order later has no effect until the next Awake.
        collapsableElements.Sort((x, y) => x.order.CompareTo(y.order));
    }

    private void Update()
    {
        if(holder == null)
            return;

        // forceRefresh is cleared once it has been used, so it works as a one-shot request.
        if(!forceRefresh && holder.rect.width == lastWidth)
            return;

        lastWidth = holder.rect.width;
        forceRefresh = false;

        Refresh();
    }

    private void Refresh()
    {
        int count = collapsableElements.Count;
        if(count == 0)
            return;

        float filled = 0;
        foreach(var ce in fixedElements)
            filled += ce.minWidth;

        for(int i = 0; i<count; ++i)
        {
            var ce = collapsableElements[i];

            filled += ce.layoutElement.minWidth;
            // The total only grows, so once one element is hidden every later one is hidden too,
            // and an exact fit hides. For example, with width 300, fixed 100 and elements of 80
            // each, the totals 180 and 260 are shown and 340 is hidden.
            if(filled < lastWidth)
                ce.element.SetActive(true);
            else
                ce.element.SetActive(false);
        }
    }
}
