/*
 * Presenter for a picker header. It takes the row height from the prefab, stores the caption, and
 * pushes the caption to the view only while a view exists, so a stored caption is applied on a
 * later RefreshView.
 */
using ui6;

public class SortingOptionsPickerHeaderPresenter : CustomHeightPresenter<SortingOptionsPickerHeader>
{
	private string caption;

	public SortingOptionsPickerHeaderPresenter(SortingOptionsPickerHeader prefab) : base(prefab, prefab.height)
	{
	}

	public void SetCaption(string caption)
	{
		this.caption = caption;
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (IsViewExist) {
			View.SetCaption(caption);
		}
	}

	protected override void SubscribeForView()
	{
	}

	protected override void UnsubscribeFromView()
	{
	}
}
