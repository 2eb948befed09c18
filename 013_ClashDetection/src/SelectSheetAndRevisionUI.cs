/*
 * Shows a panel that lists project sheets with a text filter, lets the user pick one sheet, fills
 * a revisions table for it and reports the chosen revision through a callback. Init connects the
 * filter, the revision double-click, and the compare and close buttons; calling it again would
 * subscribe every handler a second time. Open stores the two callbacks, shows the panel and
 * rebuilds one presenter per sheet from SheetsHelper.GetSheets(), preselecting the current sheet
 * and a history id. The presenters list, the filter and toggleHolder are shared state: the filter
 * sets each presenter's isFiltered flag, and toggleHolder records which sheet is selected for
 * Compare to read. Close drops the callbacks and empties the list.
 */
using System;
using info;
using System.Collections.Generic;
using iGUI;
using RTLTMPro;
using ui;
using ui.groups_list;
using ui6;
using ralveto;
using UnityEngine;
using UnityEngine.UI;
using Evvirel.Clashes;
using RevisionStory;

/// <summary>
///     Sheet selector and revisions for view on sideBySideCompare
/// </summary>
public class SelectSheetAndRevisionUI : MonoBehaviour 
{
    #region GameObjects
    [SerializeField] GameObject container;
    [SerializeField] public RectTransform areaRect;
    #endregion

    [SerializeField] SimpleFilterViewImpl5 objectsFilterView;
    [SerializeField] CustomHeightListBuilder5 listBuilder;

    [SerializeField] ToggleDocumentElementView5 itemPrefab;
    [SerializeField] DelimeterView5 delimeterPrefab;

    [SerializeField] Text noMatchesFoundLabel;
    [SerializeField] Button compareBtn;
    [SerializeField] Button closeBtn;

    [SerializeField] RevisionsStoryTable_SelectOnly revisions;

    #region Visible
    /// <summary>
    /// The getter reads only the container's active flag, while the setter also switches
    /// listBuilder.IsActive, so the list builder stays in step with the panel.
    /// </summary>
    bool Visible
    {
        get
        {
            return container.activeSelf;
        }
        set
        {
            container.SetActive( value );
            listBuilder.IsActive = value;
        }
    }
    #endregion

    #region Items and Scripts
    /// <summary> Presenters for items </summary>
    ui.groups_list.GroupsListGeneric<SheetSelectableToggleablePresenter> _itemsList;

    /// <summary>
    /// Built lazily on first access, which can come from Clear during Refresh or Close. Each prefab
    /// gets a pool of one, names are ordered with a natural-order comparer, and multi-item
    /// operations are switched off.
    /// </summary>
    ui.groups_list.GroupsListGeneric<SheetSelectableToggleablePresenter> itemsList
    {
        get
        {
            if( _itemsList == null )
            {
                itemPrefab.CreatePool(1);
                delimeterPrefab.CreatePool(1);
                _itemsList = new GroupsListGeneric<SheetSelectableToggleablePresenter>(
                    listBuilder, 
                    DelimeterBuilder,
                    null,
                    new aux.NaturalOrderComparer(),
                    false
                );
                _itemsList.ToggleMultiOpertaions(false);
                _itemsList.ReOrder();
            }
            return _itemsList;
        }
    }
    #endregion

    /// <summary>
    /// Also subscribes OnFilterChanged, so typing in the search field re-flags the existing
    /// presenters without rebuilding them.
    /// </summary>
    public void Init()
    {
        filter.ConnectRequest(
            new StringFilterRequest5<info.SheetSelectableToggleablePresenter>( objectsFilterView )
        );

        filter.OnFilterChanged += OnFilterChanged;

        revisions.OnRevisionDoubleClicked += Revisions_OnRevisionDoubleClicked;

        compareBtn.onClick.AddListener(Compare);
        closeBtn.onClick.AddListener(CancelBtnHandler);

    }

    /// <summary>
    /// Set by Open and nulled by Close; both Compare overloads reach it through a null-conditional
    /// call, so a compare after Close does nothing.
    /// </summary>
    System.Action<NN<RevisionStory.IRevision>> OnRevisionSelected;

    System.Action OnCancel;
    
    /// <summary>
    /// The panel is made visible before Refresh; histroyID is handed to the revisions table to
    /// preselect a revision of the current sheet.
    /// </summary>
    public void Open(ralveto.Project.Sheet current, string histroyID, bool clearPreviousSearch, System.Action<NN<RevisionStory.IRevision>> OnRevisionSelected, System.Action OnCancel)
    {
        Visible = true;
        this.OnRevisionSelected = OnRevisionSelected;
        this.OnCancel = OnCancel;
        Refresh(SheetsHelper.GetSheets(), current, histroyID, clearPreviousSearch);
    }

    /// <summary>
    /// Clear runs after the callbacks are nulled, so the selection reset it performs cannot raise a
    /// compare.
    /// </summary>
    public void Close()
    {
        OnRevisionSelected = null;
        OnCancel = null;
        Clear();
        Visible = false;
    }

    /// <summary>
    /// Only raises OnCancel and does not hide the panel; the caller decides whether to call Close.
    /// </summary>
    void CancelBtnHandler()
    {
        OnCancel?.Invoke();
    }

    /// <summary>
    /// Empties the presenters and pushes the empty list into the items list, then selects nothing,
    /// which reloads the revisions table with a null holder when toggleHolder.Set(null) returns
    /// true.
    /// </summary>
    void Clear()
    {
        presenters.Clear();
        itemsList.FullRefresh(presenters);
        SelectPresenter(null, null);
    }

    /// <summary> Reloads items </summary>
    void Refresh(List<Project.Sheet> sheets, ralveto.Project.Sheet current, string histroyID, bool clearPreviousSearch)
    {
        // Clearing first drops presenters and selection left from a previous Open, so each call
        // starts from an empty list.
        Clear();

        info.SheetSelectableToggleablePresenter presenterToResetFocus = null;

        sheets.ForEach( s => 
        {
            // Uses the == operator on sheets; if current is null or absent from the list, no
            // presenter is marked and presenterToResetFocus stays null.
            bool needSelect = s == current;
            var data = new SheetSelectableToggleablePresenter.InitData(s, "", itemPrefab);
            var presenter = new SheetSelectableToggleablePresenter(data);
            // The flag uses the filter as it stands now; the search text is reset only after every
            // presenter has been built.
            presenter.isFiltered = !filter.PassFilter(presenter);
            // Each lambda captures its own presenter, so clicking a row selects that row without a
            // history id.
            presenter.OnClick += () => {
                SelectPresenter(presenter, null);
            };
            presenter.OnDoubleClick += () => {
                Presenter_OnDoubleClick(presenter);
            };
            presenters.Add( presenter );

            if( needSelect )
            {
                presenterToResetFocus = presenter;
            }
        });             
        if( clearPreviousSearch )
        {
            objectsFilterView.TextField.text = string.Empty;
        }
        // Runs before the list is filled so the label already matches the new presenters.
        RefreshNoMatchesLabel();
        itemsList.FullRefresh(presenters);
        // Selection and focus both accept a null presenter, for when the current sheet was not
        // found.
        SelectPresenter(presenterToResetFocus, histroyID);
        itemsList.FocusOnElem(presenterToResetFocus, 0);

        // Gives keyboard focus to the search field so the user can type straight away.
        objectsFilterView.TextField.ActivateInputField();
    }

    /// <summary>
    /// The list highlight always moves, but the revisions table is reloaded and histroyID applied
    /// only when toggleHolder.Set returns true.
    /// </summary>
    private void SelectPresenter(info.SheetSelectableToggleablePresenter presenter, string histroyID)
    {
        itemsList.Presenter_OnClick(presenter);
        if( toggleHolder.Set(presenter) )
        {
            IRevisionsHolder data = null;
            if (presenter != null)
            {
                // A null presenter leaves data null, which clears the revisions table.
                data = new SheetRevisionsHolder(presenter.data);
            }

            revisions.Refresh(data);
            revisions.SelectRevision(histroyID);
        }
    }

    /// <summary>
    /// Re-flags every presenter and redraws only the delimiters instead of doing a full list
    /// refresh.
    /// </summary>
    void OnFilterChanged()
    {
        presenters.ForEach( p => p.isFiltered = !filter.PassFilter(p) );
        itemsList.RefreshDelimeters();
        RefreshNoMatchesLabel();
    }

    private void RefreshNoMatchesLabel()
    {
        // The label is optional; without it the method does nothing.
        if ( noMatchesFoundLabel != null )
        {
            // Needs at least one presenter, so an empty list hides the label. Example: three
            // presenters all filtered out shows it; zero presenters hides it.
            bool allIsFiltered = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
            noMatchesFoundLabel.gameObject.SetActive( allIsFiltered );
            noMatchesFoundLabel.text = aux.UserText.NoMatchesFound;
        }
    }

    /// <summary>
    /// A revision double-click skips the selection fallback and passes that revision straight to
    /// the callback.
    /// </summary>
    private void Revisions_OnRevisionDoubleClicked(NN<RevisionStory.IRevision> revision)
    {
        Compare(revision);
    }

    /// <summary>
    /// Selects the sheet first so the revisions table holds its data, then compares with whatever
    /// revision that table reports as selected.
    /// </summary>
    private void Presenter_OnDoubleClick(info.SheetSelectableToggleablePresenter presenter)
    {
        SelectPresenter(presenter, null);
        Compare();
    }


    /// <summary>
    /// Factory handed to the groups list so it can create a delimiter presenter for each group
    /// separator.
    /// </summary>
    IDelimeterInGroup DelimeterBuilder()
    {
        return new DelimeterPresenter(delimeterPrefab);
    }

    /// <summary>
    /// Prefers the revision selected in the table. With none, it takes the selected sheet's
    /// revisions, sorts them in place with SheetsHelper.RevisionsCompare and uses the element that
    /// comparer orders first. With no sheet or no revisions, revision stays null and the nn check
    /// stops the call.
    /// </summary>
    private void Compare() 
    {
        RevisionStory.IRevision revision = revisions.selectedRevision;

        if (revision == null)
        {
            Project.Sheet sheet = toggleHolder.current?.data;
            if (sheet != null)
            {
                List<ralveto.db.ProjectRev> allRevisions = sheet.Revisions();
                if (allRevisions.Count > 0)
                {
                    allRevisions.Sort(SheetsHelper.RevisionsCompare);
                    ralveto.db.ProjectRev last = allRevisions[0];
                    revision = new EvvirelSheetRevision(sheet, GeneralHelper.CreateNN(last).Value, null, null);
                }
            }
        }

        var nn = GeneralHelper.CreateNN(revision);
        if( nn != null )
        {
            Compare(nn.Value);
        }
    }

    /// <summary>
    /// Only forwards to the stored callback; with no callback set, nothing happens.
    /// </summary>
    private void Compare(NN<RevisionStory.IRevision> sheetRevison)
    {
        OnRevisionSelected?.Invoke(sheetRevison);
    }

    #region Selection
    /// <summary>
    /// Shared by Init, Refresh and OnFilterChanged; it decides each presenter's isFiltered flag.
    /// </summary>
    FilterImpl<SheetSelectableToggleablePresenter> filter = new FilterImpl<SheetSelectableToggleablePresenter>();

    /// <summary>
    /// The source list for the items list and the no-matches label; Refresh rebuilds it each time.
    /// </summary>
    List<SheetSelectableToggleablePresenter> presenters = new List<SheetSelectableToggleablePresenter>();

    /// <summary>
    /// Holds the selected presenter; Compare reads its sheet when the revisions table has no
    /// selection.
    /// </summary>
    ToggleHolder<SheetSelectableToggleablePresenter> toggleHolder = new ToggleHolder<SheetSelectableToggleablePresenter>();
    #endregion
}
