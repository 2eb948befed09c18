/*
 * A single-method refresh hook shared by IHasInspectors and ISupportHistoryMode.
 */
namespace markup.create
{
  public interface IRefreshInspector
  {
    void RefreshInspector();
  }
}
