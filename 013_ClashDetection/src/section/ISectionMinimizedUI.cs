/*
 * A minimized section UI whose only operation is switching to its hidden state.
 */
namespace section
{
  public interface ISectionMinimizedUI
  {
    void SetHiddenState();
  }
}
