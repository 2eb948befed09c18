/*
 * Presents an IGotName item as a toggle row, filtering by the name captured at construction and
 * refreshing the view only once one exists.
 */
using aux;
using iGUI;
using ui.common;
using ui6;

public class ToggleViewModel<DATA> : ToggleablePresenter<iGUIToggleView, DATA>, IFilterableByString
	where DATA : IGotName
{
	private string _filterString;
	string IFilterableByString.filterString => _filterString;

	public ToggleViewModel(DATA data, iGUIToggleView prefab, float height) : base(data, prefab, height)
	{
		_filterString = data.nameStr;
	}

	protected override void RefreshView()
	{
		if (IsViewExist)
			View.Refresh(data.nameStr, IsToggled);
	}
}
