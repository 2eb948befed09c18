/*
 * Presents the tags filter: a searchable, clearable list of tag strings with an all/any/none mode
 * radio group and a special no-tag entry. Mode clicks are forwarded as OnModeClicked, and
 * RefreshMode applies the mode the owner chose. Each refresh of mode, items or selection
 * recomputes the title caption.
 */
namespace ClashDetection
{
  using ui6;
  using aux;
  using System;
  using System.Collections.Generic;
  using UnityEngine.UI;

  public class TagsFilterPresenter : ListFilterPresenter<
                                          DropdownItemMulti,
                                          string,
                                          TagsFilterItemPresenter
                                        >
  {
    public event Action<ListFilterMode> OnModeClicked;

    private ListFilterModeRadioGroup modeRadioGroup;

    public override string Title => UserText.Filters_Tags;

    protected override bool AllowDeactivate => true;
    protected override bool AllowSearchItems => true;
    protected override bool AllowClearSelection => true;


    public TagsFilterPresenter(DropdownItemMulti itemPrefab,
                               FiltersPanel.Prefabs commonPrefabs) :
    base(itemPrefab, commonPrefabs)
    {
      // ALL_ANY_NONE adds the all-of mode, which GetTitleCaption handles with its own caption.
      this.modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ALL_ANY_NONE,
                                                         commonPrefabs.radio.group,
                                                         commonPrefabs.radio.groupItem);

      this.modeRadioGroup.OnOptionClicked += mode =>{ this.OnModeClicked?.Invoke(mode); };

      this.AddRadioGroup(this.modeRadioGroup);
    }

    public void RefreshMode(ListFilterMode mode)
    {
      this.modeRadioGroup.RefreshCurrentOption(mode);

      this.RefreshTitleCaption();
    }

    public override void RefreshItems(IEnumerable<string> items, IEnumerable<string> selectedItems)
    {
      base.RefreshItems(items, selectedItems);

      this.RefreshTitleCaption();
    }

    public override void RefreshSelection(IEnumerable<string> selectedItems, bool reGroup)
    {
      base.RefreshSelection(selectedItems, reGroup);

      this.RefreshTitleCaption();
    }

    protected override TagsFilterItemPresenter CreatePresenterFor(string item,
                                                                  DropdownItemMulti itemPrefab)
    {
      // The no-tag key gets prefix 0 and every other tag prefix 1, so when the keys are compared
      // as strings the no-tag entry sorts before any tag, e.g. "0:___" before "1:Wall".
      string orderInGroup = item == "_No_Tag_Key_" ?
                              /********************/ $"0:___" :
                              /********************/ $"1:{item}";

      return new TagsFilterItemPresenter(itemPrefab, item, orderInGroup);
    }

    /// <summary>
    /// Checked in order: no selection gives the plain title, then none-of and all-of get their own
    /// captions, and any-of with a selection gets an empty caption.
    /// </summary>
    protected override string GetTitleCaption()
    {
      if (!CheckHasAnySelection()) return UserText.Filters_Tags;

      if (modeRadioGroup.Value == ListFilterMode.NoneOf) return UserText.Filters_TagsNot;

      if (modeRadioGroup.Value == ListFilterMode.All) return UserText.Filters_AllOf;

      return String.Empty;
    }
  }

  public class TagsFilterItemPresenter : ListItemPresenter6<DropdownItemMulti, string>
  {
    public TagsFilterItemPresenter(DropdownItemMulti prefab,
                                   string data,
                                   string orderInGroup) :
    base(prefab, data, orderInGroup)
    { }

    protected override string GetCaption()
    {
      // The no-tag key is stored as a fixed string and shown through a localized caption; every
      // other tag is shown as it is.
      if (this.data == "_No_Tag_Key_") return UserText.GetLocalizedString(UserText.NoTagFilterKey);

      return this.data;
    }

    protected override void RefreshView()
    {
      if (this.View != null) this.View.Refresh(this.Caption, this.IsSelected, this.IsToggled, false);
    }
  }
}
