/*
 * Lays out a list of integration panels in a scroll view. Initialize stores the holder and
 * subscribes Repaint to every panel's OnChanged. Each repaint runs while the holder is visible: it
 * fetches every panel, moves logged-out panels below logged-in ones, repaints each panel, and
 * sizes the scroll area to their combined height.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;

[Serializable]
public sealed class IntegrationsTabController
{
    #region Public
    public bool IsVisible
    {
        get
        {
            return iGUIHelper.IsVisible(holder);
        }
    }

    public void Repaint()
    {
        if (!IsVisible)
        {
            return;
        }

        Fetch(integrations);
        var height = Repaint(integrations);

        this.scrollElement.areaHeight = height;
        this.scrollElement.refreshRect();
    }
    #endregion

    #region Internal
    private void Fetch(ICollection<CommonIntegrationPanelController> collection)
    {
        foreach (var panel in collection)
        {
            panel.Fetch();
        }

        Reorder(integrations);
    }

    private void Reorder(ICollection<CommonIntegrationPanelController> collection)
    {
        if (collection == null)
        {
            return;
        }

        // Any offset larger than the panel count pushes logged-out panels past logged-in ones
        // while keeping their relative order. For example, with 3 panels the offset is 103, so a
        // logged-out panel with base order 1 gets order 104.
        var bottomMargin = collection.Count + 100;

        foreach (var item in collection)
        {
            item.Order = item.BaseOrder + (item.IsLogged ? 0 : bottomMargin);
        }
    }

    private float Repaint(ICollection<CommonIntegrationPanelController> collection)
    {
        // Height is the scroll margin plus each panel height plus one item gap between neighbours.
        // For example, panels of 50 and 70 with a margin of 10 and a gap of 5 give 10 + 120 + 5 =
        // 135.
        float fullHeight = this.scrollElement.margin.vertical;
        foreach (var panel in collection)
        {
            panel.Repaint();
            fullHeight += panel.Height;
        }

        // An empty list adds no gap, so the result is just the margin.
        if (collection.Count > 0)
        {
            fullHeight += (collection.Count - 1) * this.scrollElement.itemsMargin.vertical;
        }

        return fullHeight;
    }

    public void ResetMessage()
    {
        foreach (var panel in this.integrations)
        {
            panel.ResetMessage();
        }
    }

    /// <summary>
    /// Must run before any repaint, because IsVisible reads the holder stored here.
    /// </summary>
    public void Initialize(iGUIElement _holder)
    {
        this.holder = _holder;
        foreach (var panel in this.integrations)
        {
            panel.OnChanged += Repaint;
        }
    }

    [SerializeField]
    private iGUIScrollView scrollElement;

    [SerializeField]
    private CommonIntegrationPanelController[] integrations;

    private iGUIElement holder;
    #endregion
}
