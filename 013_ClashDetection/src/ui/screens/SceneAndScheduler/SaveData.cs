namespace ui.screens.SceneAndScheduler
{
  /// <summary>
  /// The scenes table layout kept in PlayerPrefs as JSON: per position the column type shown there
  /// and its width in whole pixels. Written from SceneAndSchedulerController, its one user.
  /// </summary>
  public struct SaveData
  {
    public int[] order;
    public int[] width;
  }
}
