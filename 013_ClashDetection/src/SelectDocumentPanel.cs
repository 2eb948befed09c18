/*
 * A popup panel for picking one sheet, with a string filter, a preview of the highlighted sheet
 * and a select button. Refresh rebuilds the pooled row presenters and stores the final callback. A
 * click selects a row and loads its preview, and a double-click or the select button confirms
 * through Done, which hides the panel and passes the chosen wrapper. A request counter lets only
 * the latest preview load reach the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui;
using ui.common;
using ui6;
using ui6.generic_search;
using UnityEngine;
using static ralveto.Project;
using Texture = UnityEngine.Texture;
using Element = ui.common.Element;

public class SelectDocumentPanel : MonoBehaviour
{
    [SerializeField] private Element container;

    [SerializeField] private iGUI.iGUIElement previewContainer;
    [SerializeField] private iGUI.iGUIImage img;

    [SerializeField] private CustomHeightListBuilderIGUI listBuilder;

    [SerializeField] private SelectDocumentElementView elementPrefab;

    [SerializeField] private Element selectBtn;

    [SerializeField] private Element progressIndicator;

    [SerializeField] private SimpleFilterViewImpl filterView;

    public Action<bool>       OnVisibilityChanged;

    public Action<Rect>       OnPositionChanged;

    private Action<SheetFilterWarapper> OnFinalChoise;

    FilterImpl<SheetSelectablePresenter> filter = new FilterImpl<SheetSelectablePresenter>();
    [NonSerialized]
    public List<SheetSelectablePresenter> presenters = new List<SheetSelectablePresenter>();

    ToggleHolder<SheetSelectablePresenter> selectionHolder = new ToggleHolder<SheetSelectablePresenter>();
    private int itemHeight = 48;
    private int selectBtnHeight = 48;
    private int bottomToolbarHeight = 34;
    /// <summary>
    /// Bumped by every Unload; each preview callback compares it with the value it captured.
    /// </summary>
    private int previewRequest;

    public SheetSelectablePresenter Selected => selectionHolder.current;

    private void Awake()
    {
        ObjectPoolExtensions.CreatePool(elementPrefab);
        listBuilder.LinkList(new ElementsHolderCustom<SheetSelectablePresenter>(presenters));

        selectBtn.clickCallback += Done;

        // A click outside the container hides the panel.
        container.OnExternalClick += () => { Visible = false; };

        filter.ConnectRequest(new StringFilterRequest<SheetSelectablePresenter>(filterView));
        filter.OnFilterChanged += HandleFilterChanged;
    }


    /// <summary>
    /// Setting this also turns list building on or off and reports the new state.
    /// </summary>
    public bool Visible
    {
        get { return container.enabled; }
        set
        {
            container.enabled = value;
            listBuilder.IsActive = value;
            if (OnVisibilityChanged != null) OnVisibilityChanged(container.enabled);
        }
    }

    public void Refresh(List<SheetFilterWarapper> names, SheetFilterWarapper toSelect, Action<SheetFilterWarapper> onSelected)
    {
        // Unload discards preview loads started for the previous contents before the old
        // presenters are released.
        Unload();
        OnFinalChoise = onSelected;

        SelectPresenter(null);

        presenters.ForEach(it => { it.Release(); });
        presenters.Clear();

        for (var i = 0; i < names.Count; i++)
        {
            var newitem = new SheetSelectablePresenter(names[i], elementPrefab, elementPrefab.height);
            newitem.OnClick += () => HandleClick(newitem, false);
            newitem.OnDoubleClick += () => HandleClick(newitem, true);
            // New rows start out filtered by the current filter text.
            newitem.isFiltered = !filter.PassFilter(newitem);
            presenters.Add(newitem);
        }

        // Matched with ==; if nothing matches, the selection stays cleared and no preview loads.
        Select(toSelect);

        listBuilder.SetDirty();
        RefreshHeightAndPosition();
    }

    private void HandleClick(SheetSelectablePresenter model, bool doubleClick)
    {
        SelectPresenter(model);
        if (doubleClick) Done();
    }

    private void SelectPresenter(SheetSelectablePresenter model)
    {
        selectionHolder.Set(model);
        if (Selected != null)
        {
            ShowPreview(Selected.data.sheet);
        }
    }

    private void Select(SheetFilterWarapper data)
    {
        var m = presenters.Find(it => it.data == data);
        if(m != null) SelectPresenter(m);
    }

    private void HandleFilterChanged()
    {
        foreach (var it in presenters)
            it.isFiltered = !filter.PassFilter(it);

        listBuilder.SetDirty();
    }

    private void Done()
    {
        // Without a selection or a callback the panel stays visible, but the filter is still
        // cleared and the preview unloaded.
        if (Selected != null && OnFinalChoise != null)
        {
            Visible = false;
            OnFinalChoise(Selected.data);
        }

        filterView.Clear();
        Unload();
    }

    private void RefreshHeightAndPosition()
    {
        var margin      = 48f;
        // Worked example with a screen height of 1080: maxHeight = 1080-96-34-48 = 902. Five rows
        // and a 300 px preview give 48+48+240+300 = 636, placed at y = (1080+48-636)/2 = 246.
        var maxHeight   = UnityHelpers.ui3ScreenHeight - margin * 2f - bottomToolbarHeight - 48f;
        var previewH    = previewContainer.rect.height;
        var height      = Mathf.Min(48f + selectBtnHeight + itemHeight * presenters.Count + previewH, maxHeight);
        container.setHeight(height);
        container.setY((UnityHelpers.ui3ScreenHeight + margin - height) / 2f);

        if (OnPositionChanged != null) OnPositionChanged(container.getAbsoluteRectNonScaled());
    }

    private void ShowPreview(Document document)
    {
        Unload();

        if (progressIndicator != null)
        {
            progressIndicator.setEnabled(true);
        }

        var request = previewRequest;
	    // A texture that arrives after a newer request or an Unload is released instead of shown.
	    ProjectHelper.CreateImage(document.Body, true, t => { if (request == previewRequest) OnTextureLoaded(t); else t?.UnUse(); });
    }

    private void OnTextureLoaded(Texture t)
    {
        if (progressIndicator != null)
        {
            progressIndicator.setEnabled(false);
        }

        // Only the latest load reaches here; loads for an earlier selection or a released preview
        // are dropped and their texture released.
        TextureCache.RefreshGameObjectTexture(img, t);
    }

    private void Unload()
    {
        previewRequest++;
        TextureCache.UnuseTexture(img);
    }
}
