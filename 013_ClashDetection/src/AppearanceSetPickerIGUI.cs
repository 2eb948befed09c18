/*
 * Single-selection picker for appearance sets built on the iGUI toolkit. Open stores the
 * shared-set permission and the callback, clears the filter, rebuilds one presenter per sorted set
 * and shows the container. Reloading marks the home set and preselects the last used set, falling
 * back to the home set when there is none. Clicking a presenter selects it, passes its set to the
 * callback and hides the picker; Cancel only hides it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using ui6;

public class AppearanceSetPickerIGUI : MonoBehaviour
{
    [SerializeField] private Area thisContainer;
    [SerializeField] private Element buttonCancel;

    [SerializeField] private CustomHeightListBuilder listBuilder;
    [SerializeField] private AppSetPicker.SetElementIGUI setElementPrefab;
    [SerializeField] private SimpleFilterViewImpl filterView;

    private EventedProperty<bool> VisibleProp;
    private readonly List<AppSetPicker.SetPresenterIGUI> presenters = new List<AppSetPicker.SetPresenterIGUI>();
    private readonly SelectionHolder<AppSetPicker.SetPresenterIGUI> selection = new SelectionHolder<AppSetPicker.SetPresenterIGUI>();
    private readonly FilterImpl<string> filter = new FilterImpl<string>();
    private bool canSelectSharedSetWithoutRights;

    private Action<vim.AppearSet> onSetSelected;

    public static AppearanceSetPickerIGUI Instance => aux.Singleton<AppearanceSetPickerIGUI>.Instance;

    private void Awake()
    {
        thisContainer.clickCallback += (() => { return; });
        VisibleProp = new EventedProperty<bool>(false);
        iGUIHelper.RegisterIGUIMsg(VisibleProp);
        buttonCancel.clickCallback += Hide;

        var holder = new ElementsHolderCustom<AppSetPicker.SetPresenterIGUI>(presenters);
        listBuilder.LinkList(holder);

        filter.OnFilterChanged += RefreshFilter;
        filter.ConnectRequest(new StringFilterRequest(filterView, (int)StringFilteringTarget5.AppearanceSetName));
    }

    public void Open(bool canSelectSharedSetWithoutRights, Action<vim.AppearSet> callback)
    {
        this.canSelectSharedSetWithoutRights = canSelectSharedSetWithoutRights;
        onSetSelected = callback;

        filterView.Clear();
        LoadSets();
        SetIsVisible(true);
    }

    private void RefreshFilter()
    {
        // A missing text field is treated like empty text, which clears the filtered flag on every
        // presenter.
        if (filterView.TextField == null || string.IsNullOrEmpty(filterView.TextField.Value))
            presenters.ForEach(p => p.SetIsFiltered(false));
        else
            presenters.ForEach(p => p.SetIsFiltered(!filter.PassFilter(p.Name)));

        listBuilder.SetDirty();
    }

    private void Hide()
    {
        SetIsVisible(false);
    }

    private void LoadSets()
    {
        presenters.ForEach(p => p.Release());
        presenters.Clear();
        // The selection is cleared so it does not keep a released presenter.
        selection.Set(null);

        var appearSetsList = HelperV5.LoadSortedAppearSetsList();
        var controller = AppearanceTemplatesController.Instance;
        var homeSet = controller.GetHomeSet();
        // With no last used set the home set is preselected instead; if neither matches a listed
        // set, nothing is selected.
        var lastUsedSet = controller.GetLastUsedSet() ?? homeSet;
        foreach (var set in appearSetsList)
        {
            var presenter = SpawnPresenter(set);
            // Set to true or false on every new presenter.
            presenter.SetIsHome(homeSet == set);
            if (set == lastUsedSet)
                SelectPresenter(presenter);
        }

        listBuilder.SetDirty();
    }

    private AppSetPicker.SetPresenterIGUI SpawnPresenter(vim.AppearSet data)
    {
        AppSetPicker.SetPresenterIGUI presenter = new AppSetPicker.SetPresenterIGUI(data, setElementPrefab);
        presenter.OnClick += () => Presenter_OnClickHandler(presenter);
        presenters.Add(presenter);

        // Unshared sets are always interactable; a shared set is interactable only if the user may
        // change shared sets or the caller passed canSelectSharedSetWithoutRights.
        var canApplySet = !presenter.IsShared || AppearanceTemplatesController.CanChangeSharedAppearanceSets || canSelectSharedSetWithoutRights;
        presenter.SetIsInteractable(canApplySet);

        return presenter;
    }

    private void Presenter_OnClickHandler(AppSetPicker.SetPresenterIGUI presenter)
    {
        SelectPresenter(presenter);

        if (presenter != null)
        {
            // The callback receives the set from the selection holder, which SelectPresenter has
            // just pointed at this presenter; the picker then hides.
            onSetSelected?.Invoke(selection.current.AppSet);
            Hide();
        }
    }

    private void SelectPresenter(AppSetPicker.SetPresenterIGUI presenter)
    {
        selection.Set(presenter);
    }

    private void SetIsVisible(bool value)
    {
        // Disabling the container and the list builder hides the picker, and VisibleProp reports
        // the same state through the registration made in Awake.
        thisContainer.enabled = value;
        listBuilder.IsActive = value;
        VisibleProp.Value = value;
    }
}
