/*
 * Specializes the reusable item controller for user models and views.
 */
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PickUserListBuilder : ReusableItemController5<PickUserModel,PickUserView>
{
	
}
