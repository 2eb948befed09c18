// New in the build: written from its callers (SceneBuilderClashes' rule checks, ClashingTypePopup, TypeFieldController,
// ClashDetectionDataHelper, ClashesAPI customization). The second names of a value are the names other generations of
// the viewer's code use for the same test.
namespace Evvirel.Clashes
{
    /// <summary>
    /// Clash test types, stored as an int in the test rule (TestType).
    /// </summary>
    public enum TestTypeEnum
    {
        /// <summary>Objects intersect.</summary>
        Hard = 0, HardCollision = Hard, Hard_Clash = Hard,
        /// <summary>Objects come closer than the tolerance (kept apart).</summary>
        Clearance = 1, Clearance_Apart = Clearance,
        /// <summary>Objects intersect deeper than the tolerance.</summary>
        Between = 2, Tolerance = Between, Tolerance_Apart = Between, ConnectToleranceCylinder = Between,
        /// <summary>Clearance with one horizontal (x, z) and one vertical (y) tolerance.</summary>
        AbsoluteClearance = 3, SplitClearance = AbsoluteClearance, Clearance_Horizontal_and_Vertical = AbsoluteClearance, ClearanceProximity = AbsoluteClearance,
        /// <summary>Tolerance with one horizontal (x, z) and one vertical (y) tolerance.</summary>
        AbsoluteBetween = 4, SplitTolerance = AbsoluteBetween, Tolerance_Horizontal_and_Vertical = AbsoluteBetween, ConnectToleranceProximity = AbsoluteBetween,
        /// <summary>Objects directly above others within the vertical tolerance.</summary>
        Vertical = 5, DirectlyAbove = Vertical, Clearance_in_plan = Vertical,
        /// <summary>Objects directly below others within the vertical tolerance.</summary>
        AbsoluteVertical = 6, DirectlyBelow = AbsoluteVertical, Tolerance_in_plan = AbsoluteVertical,
        ClearanceCylinder = 7,
    }
}
