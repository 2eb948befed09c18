// New in the build: written from its callers (ManageStampsLogic hands its category presenters and
// list builder to the select and delete modes).
using System.Collections.Generic;

/// <summary>
/// What the stamp-management modes share with ManageStampsLogic.
/// </summary>
public class ManageStampsSharedData
{
    public List<StampCategoryPresenterSpecific> categories;
    public StampsOnlyListBuilder listBuilder;
}
