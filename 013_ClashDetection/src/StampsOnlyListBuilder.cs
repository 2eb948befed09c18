/*
 * Closes the generic list builder into a concrete component for stamp categories and types.
 */
using UnityEngine;

public class StampsOnlyListBuilder : StampsListBuilder<StampCategoryPresenterSpecific, StampsCategory, StampTypePresenterSpecific,  StampType>
{

}
