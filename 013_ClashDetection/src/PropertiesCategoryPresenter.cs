/*
 * Presenter for one category row in the properties list, holding its name, open and selection
 * state and its property presenters whether or not a row view is currently bound. Each setter
 * stores the value and pushes it to the view only if one exists. Create obtains a view from the
 * factory and replays all stored state onto it, and Release unsubscribes and hands the view back,
 * so a row can be unbound and rebound without losing state.
 */
using aux;
using AppProfiler;
using PropsHelper;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

public class PropertiesCategoryPresenter : IDrawableCustomHeight
{
    public bool IsFavorite;

    private string name;

    /// <summary>
    /// Setting Name in the constructor only stores it, because no view exists yet; Create applies
    /// it later.
    /// </summary>
    public string Name
    {
        get => name;
        set
        {
            name = value;

            if (IsViewExist)
            {
                viewer.SetName(name);
            }
        }
    }

    public bool IsViewExist => viewer != null;

    public bool isFiltered { get; set; }

    /// <summary>
    /// Row height for layout: the favourite category uses FAVORITE_CAT_HEIGHT, every other category
    /// uses PROP_HEIGHT.
    /// </summary>
    public float height => IsFavorite ? PropertiesFacade.FAVORITE_CAT_HEIGHT : PropertiesFacade.PROP_HEIGHT;

    public event Action OnClick;
    public event Action OnToggleClick;
    public event Action BeforeOpenUserCatContextMenu;

    public List<PropertiesPropertyPresenter> props = new List<PropertiesPropertyPresenter>();

    PropertiesElementCategory viewer;
    public bool IsOpen { get; set; }

    public bool SelectionChanged;

    public bool CreatedByUser;
    public bool canAssignOrManageCustomProps;

    public SelectionState selectionState;
    private readonly PropertiesFactory factory;
    public PropertyCondition.NameType CategoryNameType;
    private readonly AppProfiler.Dropdown contextDropdown;

    public PropertiesCategoryPresenter(string Name, PropertiesFactory factory, AppProfiler.Dropdown contextMenuDropdown, PropertyCondition.NameType categoryNameType)
    {
        this.Name = Name;
        this.factory = factory;
        contextDropdown = contextMenuDropdown;
        CategoryNameType = categoryNameType;
    }

    /// <summary>
    /// Does nothing if a view is already bound, so repeated calls neither spawn extra elements nor
    /// attach the event handlers twice.
    /// </summary>
    public void Create(Transform parent)
    {
        if (IsViewExist)
        {
            return;
        }

        viewer = factory.CreateCategoryElement(this, parent);
        viewer.SetName(Name);
        viewer.SetIsOpen(IsOpen);
        viewer.SetSelectedState(selectionState);
        viewer.SetIsUserCategory(CreatedByUser);
        viewer.SetIsCustomPropsContextMenuBtnVisible(canAssignOrManageCustomProps);
        viewer.ApplyContextDropdown(contextDropdown);
        SubscribeToEvents();
    }

    /// <summary>
    /// Passes IsFavorite so the factory hides the shared favourite element instead of recycling it;
    /// clearing viewer afterwards makes IsViewExist false, so a second Release is a no-op.
    /// </summary>
    public void Release()
    {
        if (IsViewExist == false)
        {
            return;
        }

        UnsubscribeFromEvents();
        factory.RecycleCategory(viewer, IsFavorite);
        viewer = null;
    }

    private void SubscribeToEvents()
    {
        viewer.OnToggleClicked += SelectBtn_ClickHandler;
        viewer.OnClick += View_OnClick;
        viewer.BeforeOpenUserCatContextMenu += Viewer_BeforeOpenContextMenu;
    }


    private void UnsubscribeFromEvents()
    {
        viewer.OnToggleClicked -= SelectBtn_ClickHandler;
        viewer.OnClick -= View_OnClick;
        viewer.BeforeOpenUserCatContextMenu -= Viewer_BeforeOpenContextMenu;
    }

    private void Viewer_BeforeOpenContextMenu() => BeforeOpenUserCatContextMenu?.Invoke();

    /// <summary>
    /// Derives the tri-state checkbox from the props: no props gives NONE, all selected gives ALL,
    /// none selected gives NONE, otherwise PARTIALLY. For example, with three props where the first
    /// is selected and the second is not, the loop stops at the second and the result is PARTIALLY.
    /// </summary>
    public void RefreshSelectedState()
    {
        if (props.Count == 0)
        {
            SetIsSelectedState(SelectionState.NONE);
            return;
        }

        bool someIsUnselected = false;
        bool someIsSelected = false;

        foreach (var prop in props)
        {
            if (prop.IsSelected)
            {
                someIsSelected = true;
            }
            else
            {
                someIsUnselected = true;
            }

            if (someIsSelected && someIsUnselected)
            {
                break;
            }
        }

        if (someIsUnselected == false)
        {
            SetIsSelectedState(SelectionState.ALL);
        }
        else
        {
            if (someIsSelected == false)
            {
                SetIsSelectedState(SelectionState.NONE);
            }
            else
            {
                SetIsSelectedState(SelectionState.PARTIALLY);
            }
        }
    }

    public void SetCanAssignOrManagerCustomProp(bool value)
    {
        canAssignOrManageCustomProps = value;

        if (IsViewExist)
        {
            viewer.SetIsCustomPropsContextMenuBtnVisible(canAssignOrManageCustomProps);
        }
    }

    public void SetIsSelectedState(SelectionState state)
    {
        selectionState = state;

        if (IsViewExist)
        {
            viewer.SetSelectedState(state);
        }
    }

    /// <summary>
    /// Closing a category marks each of its props as filtered and opening clears that flag; AddProp
    /// applies the same rule to props added later.
    /// </summary>
    public void SetIsOpen(bool value)
    {
        this.IsOpen = value;

        foreach (var prop in props)
        {
            prop.isFiltered = !value;
        }

        if (IsViewExist)
        {
            viewer.SetIsOpen(value);
        }
    }

    private void View_OnClick() => OnClick?.Invoke();

    private void SelectBtn_ClickHandler() => OnToggleClick?.Invoke();


    public void SetPosition(float x, float y)
    {
        if (IsViewExist)
        {
            viewer.SetPosition(x, y);
        }
    }

    public int PropsCount => props.Count;

    public void AddProp(PropertiesPropertyPresenter prop)
    {
        props.Add(prop);
        // Keeps a newly added prop consistent with the category's open state, so it is filtered
        // out while the category is closed.
        prop.isFiltered = !IsOpen;
    }

    public void RemoveProp(PropertiesPropertyPresenter prop) => props.Remove(prop);

    public void ForEachProp(Action<PropertiesPropertyPresenter> action)
    {
        if (action == null) return;

        foreach (var prop in props)
        {
            action.Invoke(prop);
        }
    }

    public void ClearPropertiesList() => props.Clear();

    /// <summary>
    /// This class is not a MonoBehaviour, so Unity does not call this; whoever owns the presenter
    /// must call it to forward the tick to each property presenter.
    /// </summary>
    public void Update()
    {
        foreach (var prop in props)
        {
            prop.Update();
        }
    }
}
