/*
 * View for the property popup, adding the category and property picker and the A/B radio group to
 * the base popup parts.
 */
using ClashDetection.GroupingPopupComponents.SelectionAB;
using UnityEngine;
using static ralveto.Project.Props5;

namespace ClashDetection.GroupingPopupComponents
{
    public class PopupPropertyView : PopupBaseView
    {
        public CategoryAndPropertyPickers CategoryAndPropPicker;
        public SelectionABRadioGroupController ABRadioGroup;
    }
}
