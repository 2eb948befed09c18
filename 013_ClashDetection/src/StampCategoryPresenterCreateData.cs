/*
 * Bundles what is needed to build one stamp category's presenter: the category data, view prefabs,
 * layout and view modes, the multiselect flag, and the factory that creates each stamp's
 * presenter.
 */
using System;
using UnityEngine;

public class StampCategoryPresenterCreateData <CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA> where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA> where STAMP_DATA : IStampDataForList{

  public CATEGORY_DATA categoryData;
  public ui6.StampCategoryView categoryPrefab;
  public ui6.StampTypeView stampPrefab;

  public StampsListUI.ListMode layoutMode;
  public ManageStampsUI.ViewMode viewMode;
  public bool isMultiselected;

  public Func<StampTypePresenterCreateData<STAMP_DATA>, STAMP_PRESENTER> createFunc;
}
