/*
 * One sortable column header. It shows a label and a fixed width for its property, raises a toggle
 * request carrying that property when clicked, and shows an ascending or descending icon only
 * while it is the sorted column.
 */
namespace cde.maingallery
{
    using aux;
    using UnityEngine;
    using UnityEngine.UI;

    public class MainGalleryTableHeaderItem : MonoBehaviour
    {
        [SerializeField]
        private Button sortingToggleArea;
        [SerializeField]
        private GameObject sortingAscIcon;
        [SerializeField]
        private GameObject sortingDescIcon;
        [SerializeField]
        private LayoutElement thisLayout;

        [SerializeField]
        private ZText label;
        [SerializeField]
        private GameObject stretchElement;

        /// <summary>
        /// Property this header stands for; set by Refresh and sent with every click.
        /// </summary>
        private PropTypeFlags propType;

        public event System.Action<PropTypeFlags> OnToggleSortingRequested;

        private void Start()
        {
            // HandleClick reads propType at click time, so later Refresh calls change what is
            // reported without adding the listener again.
            sortingToggleArea.onClick.AddListener(HandleClick);
        }

        private void HandleClick()
        {
            OnToggleSortingRequested?.Invoke(propType);
        }

        public void Refresh(PropTypeFlags singleProp)
        {
            propType = singleProp;
            label.text = TryGetTextForSingleProp(singleProp);
            
            // Setting the minimum and preferred widths to the same value keeps the column at the
            // width configured for its property.
            thisLayout.minWidth = thisLayout.preferredWidth = PropColumnsConfig.TryGetWidthByPropType(singleProp);
        }

        public bool RefreshSortingView(PropTypeFlags singleProp, bool isAscending)
        {
            // Returns true only for the sorted column, which lets the parent header decide whether
            // the name icons apply. Every other column hides both icons.
            var isPropSupported = propType == singleProp;
            sortingAscIcon.SetActive(isPropSupported && isAscending);
            sortingDescIcon.SetActive(isPropSupported && !isAscending);
            return isPropSupported;
        }

        public void SetStretchable(bool stretchable)
        {
            stretchElement.SetActive(stretchable);
        }

        private string TryGetTextForSingleProp(PropTypeFlags singleProp)
        {
            switch (singleProp)
            {
                case PropTypeFlags.ModificationDate:
                {
                    return UserText.Modified;
                }

                case PropTypeFlags.Size:
                {
                    return UserText.Size;
                }

                default:  // Name or unknown
                {
                    // Name and unknown properties get no label.
                    return string.Empty;
                }
            }
        }
    }
}
