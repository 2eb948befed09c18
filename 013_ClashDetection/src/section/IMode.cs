/*
 * The contract for a section mode: visibility flags, activation, closing, clipping-mode changes
 * and clearing the cut.
 */
using ui5;

namespace section
{
  public interface IMode
  {
    bool IsVisible { get; }
    bool AllowsSheetApartFromPlaneCut { get; }
    bool IsClearSectionVisible { get; }
    void Activate();
    void Close();
    void HandleClippingModeChanged();
    void ClearCut();
  }
}
