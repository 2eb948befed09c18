/*
 * Holds the widgets of the linked model list: search field, list builder, item prefab, select-all
 * control and warning. It turns select-all clicks and search text changes into events for its
 * presenter. RepaintSelectAll and RepaintWarning are how the presenter draws its state back.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class LinkedModelCollectionView : UIBehaviour
{
    /* search view */
    [Header("Search")] [SerializeField] private SimpleFilterViewImpl6 searchView;
    
    /* selection view */
    [Header("Collection")] [SerializeField] private CustomHeightListBuilder5 listBuilder;

    [SerializeField] private LinkedModelView itemPrefab;
    
    [Space]
    [SerializeField] private MultistateArea5 selectAllElement;
    [SerializeField] private Text selectAllTitleElement;

    /* warning */
    [Space]
    [SerializeField] private GameObject warningGroup;
    [SerializeField] private Text warningElement;
    
    #region Components

    public LinkedModelView ItemPrefab => itemPrefab;
    
    public ui6.IListBuilder ListBuilder => listBuilder;

    public void RepaintSelectAll(int selectAllState)
    {
        selectAllElement.State = selectAllState; 
        // State 0, meaning nothing is toggled, shows the select-all label; states 1 and 2 show
        // deselect-all.
        selectAllTitleElement.text = selectAllState == 0 ? aux.UserText.SelectAll : aux.UserText.DeselectAll;
    }

    public void RepaintWarning(string message)
    {
        warningElement.text = message;
        // The warning group is shown only when the message is non-empty.
        warningGroup.SetActive(!String.IsNullOrEmpty(warningElement.text));   
    }
    
    #endregion

    public event Action OnSelectAllClicked;

    private void FireOnSelectAllClicked()
    {
        OnSelectAllClicked?.Invoke();
    }

    public string SearchFilterValue => searchView.Value;
    public event Action<string> OnFilterValueChanged;

    private void FireOnFilterValueChanged()
    {
        OnFilterValueChanged?.Invoke(searchView.Value);
    }
    
    #region Lifecycle

    protected override void Start()
    {
        base.Start();

        // The search text is reset to empty before FireOnFilterValueChanged is attached.
        searchView.Value = string.Empty;
        
        selectAllElement.Area.onPointerClickWasOccurred += data => FireOnSelectAllClicked();
        searchView.OnFilterValueChanged += FireOnFilterValueChanged;
    }

    #endregion
    
}
