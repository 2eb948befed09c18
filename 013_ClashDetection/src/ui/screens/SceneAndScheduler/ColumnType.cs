namespace ui.screens.SceneAndScheduler
{
  /// <summary>
  /// Columns of the scenes table. The ten header columns come first, in their default order (the
  /// saved layout stores indexes 0..9); SCENE is the scene name column in front of the headers.
  /// Written from its callers (ColumnAndUtils, ScenePresenter, SceneAndSchedulerController).
  /// </summary>
  public enum ColumnType
  {
    LastExported,
    LastExportedBy,
    LastSynced,
    LastSyncedBy,
    OriginalName,
    Size,
    Positioning,
    UnitTransform,
    EvvirelExportVersion,
    LinkID,
    SCENE
  }

  /// <summary>
  /// What the mouse is over in the table header: nothing, a column border (resize) or a drag area.
  /// </summary>
  public enum HoverTarget
  {
    NONE,
    BORDER,
    DRAGAREA
  }
}
