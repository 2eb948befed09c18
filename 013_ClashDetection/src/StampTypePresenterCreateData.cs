/*
 * Carries the stamp data, prefab and initial display state that a stamp presenter factory needs.
 */
using ui6;

using UnityEngine;

public class StampTypePresenterCreateData<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    public STAMP_DATA stampData;
    public StampsListUI.ListMode layoutMode;
    public StampTypeView prefab;
    public ManageStampsUI.ViewMode viewMode;
    public bool isMultiSelected;
}
