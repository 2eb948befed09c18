/*
 * Holds inspector references for a grid filter's custom view: a filter view, two list views, and
 * the lists holder's layout with its height cap.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection
{
    public class GridFilterCustomView : MonoBehaviour
    {
        [SerializeField] public SimpleFilterViewImpl6 filterView;

        [SerializeField] public float maxListsHolderHeight;
        [SerializeField] public LayoutElement listsHolderLayout;

        [SerializeField] public CustomListView leftList;
        [SerializeField] public CustomListView rightList;
    }
}
