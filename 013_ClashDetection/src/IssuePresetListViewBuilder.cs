/// <summary>
/// Binds the generic ListViewBuilder to preset models and views, adding nothing.
/// </summary>
public class IssuePresetListViewBuilder : ListViewBuilder<MarkerFilterPresetModel, MarkerFilterPresetView>
{
}
