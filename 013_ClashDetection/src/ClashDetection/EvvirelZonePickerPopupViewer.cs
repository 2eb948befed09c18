/*
 * Holds the scene references the zone picker popup drives: the search-set picker and the warning
 * panel with its text.
 */
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class EvvirelZonePickerPopupViewer : PopupBaseView
    {
        public SearchSetPickerComponent.SearchSetPickerComponentController SearchSetPickerComponent;
        public GameObject WarningContent;
        public Text WarningText;
    }
}
