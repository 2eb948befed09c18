/*
 * Drives one filter panel made of a search field, a scrolling element list fed by a holder, and a
 * stack of tumbler controls below it. Activate links the list and sets the search text,
 * ActivateTumblerFor adds tumblers one at a time, and Release undoes both and recycles every
 * tumbler. User actions leave the panel only through the three events, which are raised only when
 * a handler is attached. The list's bottom margin is recomputed whenever the tumbler stack
 * changes.
 */
using aux;
using iGUI;
using issue.filter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using ui.common;
using ui6;

public class ListFilterView : MonoBehaviour
{
    public event Action ClearClicked;
    public event Action<string> FilterValueChanged;
    public event Action<IssueFilterMode> FilterModeClicked;

    /// <summary>
    /// Bottom margin of the scroll list when no tumblers are shown; the height of every tumbler is
    /// added on top of it.
    /// </summary>
    private const float MIN_ELEMENTS_CONTAINER_BOTTOM_MARGIN = 98.0f;

    [SerializeField]
    private iGUIElement container;

    [Header("Clear Button")]
    [SerializeField]
    private Element clear;

    [Header("Search Area")]
    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;

    [Header("Elements")]
    [SerializeField]
    private iGUIElement scrollContainer;
    [SerializeField]
    private CustomHeightListBuilderIGUI listBuilder;

    [Header("Tumblers")]
    [SerializeField]
    private iGUIElement tumblersContainer;
    [SerializeField]
    private Tumbler tumblerPrefab;

    /// <summary>
    /// Tumblers spawned since the last Release, in spawn order; their summed height drives the
    /// layout.
    /// </summary>
    private List<Tumbler> tumblers = new List<Tumbler>();

    private void Awake()
    {
        tumblerPrefab.CreatePool();

        clear.clickCallback += HandleClear;

        objectsFilterView.OnFilterValueChanged += HandleFilterValueChanged;
        // Static event: while a scrolling message box is visible, the list's scroll container is
        // made passive.
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
    }

    private void HandleMessageBoxWithScroll(bool visible)
    {
        listBuilder.SetScrollContainerPassive(visible);
    }

    private void Start()
    {
		// Anchors the search field to the markers frame, and does nothing if the singleton or its
		// iGUIElement is missing.
		var markers = Singleton<GUIMarkers>.Instance;
		if (markers != null )
		{
			var frame = markers.GetComponent<iGUIElement>();
			if (frame != null)
			{
				SetTextAnchor(frame, true);
			}
		}
	}

    public void Activate(IElementsHolderCustom holder, string filterString)
    {
        container.setEnabled(true);

        listBuilder.LinkList(holder);
        listBuilder.IsActive = true;

        SetFilterStringSilent(filterString);
    }

    public ITumblerValueAccessor<T> ActivateTumblerFor<T>(List<Tumbler.RefreshData<T>> datas, int selectedIndex)
    {
        var tumbler = tumblerPrefab.Spawn(tumblersContainer.transform);
        // The name is the index plus the type name, so the first int tumbler becomes
        // "0.Int32Tumbler".
        tumbler.name = string.Format("{0}.{1}Tumbler", tumblers.Count, typeof(T).Name);
        tumblers.Add(tumbler);
        RefreshDynamicElementsHeight();
        return tumbler.Load(datas, selectedIndex);
    }

    private void RefreshDynamicElementsHeight()
    {
        var totalTumblersHeight = tumblers.Sum(x => x.height);
        tumblersContainer.setHeight(totalTumblersHeight);
        // Example: two tumblers of height 30 give a 60-tall stack and a bottom margin of 98 + 60 =
        // 158, truncated to an int.
        var scrollPanelCustomHeight = (int)(MIN_ELEMENTS_CONTAINER_BOTTOM_MARGIN + totalTumblersHeight);
        scrollContainer.setMargin(new RectOffset(0, 0, 0, scrollPanelCustomHeight));
        container.refreshRect();
    }

    public void SetContainerPassive(bool passive)
    {
        listBuilder.SetScrollContainerPassive(passive);
    }

    public void SetListDirty()
    {
        listBuilder.SetDirty();
    }

    private void HandleFilterValueChanged()
    {
        if (FilterValueChanged != null)
            FilterValueChanged(objectsFilterView.TextField.Value);
    }

    private void FireFilterClick(IssueFilterMode mode)
    {
        if (FilterModeClicked != null)
            FilterModeClicked(mode);
    }

    private void HandleClear()
    {
        if (ClearClicked != null)
            ClearClicked();
    }

    private void SetTextAnchor(iGUIElement elem, bool centerOnElement)
    {
        if (objectsFilterView != null)
        {
            objectsFilterView.TextField.SetAnchor(elem, centerOnElement);
        }
    }

    private void SetFilterStringSilent(string text)
    {
        // Writes only when the text differs, and writes through ValueSilent rather than Value.
        if (objectsFilterView.TextField.Value != text)
            objectsFilterView.TextField.ValueSilent = text;
    }

    public void Release()
    {
        container.setEnabled(false);
        listBuilder.Release();
        listBuilder.IsActive = false;
        foreach (var tmb in tumblers)
        {
            tmb.Clear();
            tmb.Recycle(true);
        }
        tumblers.Clear();
        // With the list now empty, this resets the tumbler area to zero height and the bottom
        // margin to 98.
        RefreshDynamicElementsHeight();
    }
}
