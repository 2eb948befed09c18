/*
 * Reusable-item controller that binds SelectNameModel items to recycled SelectNameView rows.
 */
using UnityEngine;

public class NamesListBuilder : ReusableItemController5<SelectNameModel, SelectNameView>
{

}
