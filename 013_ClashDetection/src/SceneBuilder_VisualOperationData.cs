/*
 * Groups visual operations into static sets, so callers can test which aspect an operation touches
 * by membership. One operation can belong to several sets; for example, IsolateInTransparency is
 * in the hide, transparent and combined sets, and ShowAll is in all three as well as the global
 * set.
 */
using ralveto;
using UnityEngine;
using amazon.lib;
using aux;
using System.Collections.Generic;


public sealed partial class SceneBuilder
{
    public static readonly HashSet<VisualOperationEnum> VOsHide = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.Hide,
        VisualOperationEnum.Unhide,
        VisualOperationEnum.Isolate,
        VisualOperationEnum.IsolateInTransparency,
        VisualOperationEnum.UnhideAll,
        VisualOperationEnum.ShowAll,
    };


    public static readonly HashSet<VisualOperationEnum> VOsTransparent = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.Transparent,
        VisualOperationEnum.IsolateInTransparency,
        VisualOperationEnum.ResetTransparency,
        VisualOperationEnum.ResetAllTransparency,
        VisualOperationEnum.ShowAll,
    };

    public static readonly HashSet<VisualOperationEnum> VOsHideAndTransparent = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.Isolate,
        VisualOperationEnum.IsolateInTransparency,
        VisualOperationEnum.ShowAll,
    };

    public static readonly HashSet<VisualOperationEnum> VOsColor = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.Color,
        VisualOperationEnum.ResetColor,
        VisualOperationEnum.ResetAllColor,
    };

    public static readonly HashSet<VisualOperationEnum> VOsRequire = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.Require,
        VisualOperationEnum.Unrequire,
        VisualOperationEnum.UnrequireAll,
    };

    /// <summary>
    /// Holds only None.
    /// </summary>
    public static readonly HashSet<VisualOperationEnum> VOsSelect = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.None,
    };

    /// <summary>
    /// Unlike the other sets, this field is not readonly and can be reassigned. Each of its
    /// operations also appears in at least one aspect-specific set above.
    /// </summary>
    public static HashSet<VisualOperationEnum> globalVisualOpertaions = new HashSet<VisualOperationEnum>
    {
        VisualOperationEnum.ResetAllColor,
        VisualOperationEnum.ResetAllTransparency,
        VisualOperationEnum.ShowAll,
        VisualOperationEnum.UnhideAll,
        VisualOperationEnum.UnrequireAll,
    };

    /// <summary>
    /// The full box widths are twice these half sizes: 6 and 12.
    /// </summary>
    public static readonly float PCloudHighlightHalfSizeBox = 3f;
    public static readonly float PCloudSectionHalfSizeBox = 6f;

}
