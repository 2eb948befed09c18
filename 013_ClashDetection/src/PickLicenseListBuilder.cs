/*
 * Specializes the reusable item controller for license models and views.
 */
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PickLicenseListBuilder : ReusableItemController5<PickLicenseModel,PickLicenseView>
{
	
}
