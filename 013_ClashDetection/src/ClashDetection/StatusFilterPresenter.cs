/*
 * Presents the clash status filter: a searchable, clearable list of aggregate status values plus
 * an any/none mode radio group. Mode clicks are only forwarded as OnModeClicked, and the owner
 * sets the shown mode through RefreshMode. Every refresh of mode, items or selection then
 * recomputes the title caption from the selection and the mode.
 */
namespace ClashDetection
{
  using ui6;
  using aux;
  using System;
  using System.Collections.Generic;
  using UnityEngine.UI;

  public class StatusFilterPresenter : ListFilterPresenter<
                                          ResultsPanel.ClashStatusDropdownItem,
                                          ResultsPanel.eAggregateStatus,
                                          StatusFilterItemPresenter
                                        >
  {
    public event Action<ListFilterMode> OnModeClicked;

    private ListFilterModeRadioGroup modeRadioGroup;

    public override string Title => UserText.Filters_Status;

    /// <summary>
    /// This filter cannot be deactivated, unlike the tags filter.
    /// </summary>
    protected override bool AllowDeactivate => false;
    protected override bool AllowSearchItems => true;
    protected override bool AllowClearSelection => true;


    public StatusFilterPresenter(ResultsPanel.ClashStatusDropdownItem itemPrefab,
                                 FiltersPanel.Prefabs commonPrefabs) :
    base(itemPrefab, commonPrefabs)
    {
      // ANY_NONE offers only the any and none modes, so GetTitleCaption needs no all-of case.
      this.modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE,
                                                         commonPrefabs.radio.group,
                                                         commonPrefabs.radio.groupItem);

      // The click is forwarded, not stored here; RefreshMode is how the owner sets the mode shown
      // by the radio group.
      this.modeRadioGroup.OnOptionClicked += mode =>{ this.OnModeClicked?.Invoke(mode); };

      this.AddRadioGroup(this.modeRadioGroup);
    }

    public void RefreshMode(ListFilterMode mode)
    {
      this.modeRadioGroup.RefreshCurrentOption(mode);

      this.RefreshTitleCaption();
    }

    public override void RefreshItems(IEnumerable<ResultsPanel.eAggregateStatus> items,
                                      IEnumerable<ResultsPanel.eAggregateStatus> selectedItems)
    {
      base.RefreshItems(items, selectedItems);

      this.RefreshTitleCaption();
    }

    public override void RefreshSelection(IEnumerable<ResultsPanel.eAggregateStatus> selectedItems, bool reGroup)
    {
      base.RefreshSelection(selectedItems, reGroup);

      this.RefreshTitleCaption();
    }

    protected override StatusFilterItemPresenter CreatePresenterFor(
      ResultsPanel.eAggregateStatus item,
      ResultsPanel.ClashStatusDropdownItem itemPrefab)
    {
      return new StatusFilterItemPresenter(itemPrefab, item);
    }

    /// <summary>
    /// No selection gives the plain title; with a selection, none-of mode gives the negated title
    /// and any-of mode gives an empty caption.
    /// </summary>
    protected override string GetTitleCaption()
    {
      if (!CheckHasAnySelection()) return UserText.Filters_Status;

      if (modeRadioGroup.Value == ListFilterMode.NoneOf) return UserText.Filters_StatusNot;

      return String.Empty;
    }
  }

  public class StatusFilterItemPresenter : ListItemPresenter6<
                                      ResultsPanel.ClashStatusDropdownItem,
                                      ResultsPanel.eAggregateStatus>
  {
    /// <summary>
    /// The enum's integer value as text is the order key, e.g. a status with value 3 gets "3".
    /// </summary>
    public StatusFilterItemPresenter(ResultsPanel.ClashStatusDropdownItem prefab,
                                     ResultsPanel.eAggregateStatus data) :
    base(prefab, data, ((int)data).ToString())
    { }

    protected override string GetCaption()
    {
      return ClashDetectionDataHelper.GetCaption(this.data);
    }

    /// <summary>
    /// The view receives the status value itself as well as its caption; the last argument is
    /// always false here.
    /// </summary>
    protected override void RefreshView()
    {
      if (this.View != null) this.View.Refresh(this.data, this.Caption, this.IsSelected, this.IsToggled, false);
    }
  }
}
