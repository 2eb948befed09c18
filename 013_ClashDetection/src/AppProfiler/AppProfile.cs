/*
 * Declares the profile-filter vocabulary and two UI row contracts. ConditionType and FilterEnum
 * name the available choices. IDropdownElement and IVisualOperation are both drawable items with a
 * custom height.
 */
using System.Collections.Generic;
using RTLTMPro;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace AppProfiler
{
    public enum ConditionType
    {
        CustomSelection,
        SearchSet,
        PropertyCondition,
        AppearanceTemplate,
    }
    public enum FilterEnum
    {
        All,
        Hide,
        Transparency,
        Color
    }
    /// <summary>
    /// GetPreferredWidth reports the width an element wants and SetWidth applies the width it is
    /// given. CanBeFilteredBySearch says whether search text may hide the element.
    /// </summary>
    public interface IDropdownElement : ui6.IDrawableCustomHeight
    {
        string Caption { get; }
        void SetWidth(float width);
        float GetPreferredWidth();
        bool CanBeFilteredBySearch { get; }
        RectTransform GetClickContent();
    }
    /// <summary>
    /// Connects a UI row to a SceneBuilder.VisualOperation. GetOperation reads the row out as an
    /// operation, and SetOperation loads VisualOpData back into the row.
    /// </summary>
    public interface IVisualOperation : ui6.IDrawableCustomHeight
    {
        bool NeedRemoveBeforeApply { get; }
        SceneBuilder.VisualOperationEnum visualOperation { get; }
        ConditionType ConditionType { get; set; }
        SceneBuilder.VisualOperation GetOperation();
        void SetOperation(SceneBuilder.VisualOpData opData);
        void GetActiveGesturesBlockers(List<RectTransform> list);
        void RefreshLayout();
    }
}
