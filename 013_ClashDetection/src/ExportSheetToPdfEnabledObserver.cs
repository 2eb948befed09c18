/*
 * Exposes whether the project rights allow exporting sheets to PDF, copying the rights observer's
 * value at construction and on each change.
 */
using vim;

public class ExportSheetToPdfEnabledObserver : EventedPropertyGet<bool>
{
	private ProjectRightsObserver rightsObserver =
		new ProjectRightsObserver(vim.Marker.OP.ExportSheetsToPdf);

	public ExportSheetToPdfEnabledObserver() : base(false)
	{
		rightsObserver.OnChanged += v => { Refresh(); };
		Refresh();
	}
	
	public void Awake()
	{
		rightsObserver.Awake();
	}

	private void Refresh()
	{
		Value = rightsObserver.Value;
	}
}
