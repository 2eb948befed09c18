// New in the build: written from its caller (CalloutInspector, whose unfolding sliders are placed like its
// combo boxes' lists).
namespace markup
{
    /// <summary>
    /// An unfolding slider kept below its input outside the scrolled panel, as ComboBoxReparenter does.
    /// </summary>
    public class UnfoldingSliderReparenter : ComboBoxReparenter
    {
    }
}
