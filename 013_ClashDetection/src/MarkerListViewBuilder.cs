/*
 * Specializes the generic list view builder for marker elements and views.
 */
using UnityEngine;
using static vim.Marker;

public class MarkerListViewBuilder : ListViewBuilder<MarkerElement2, MarkerElementView>
{
}
