/*
 * Regular stamp-manager mode. While active it shows the info panel and the common toolbar, shows
 * the current list element's preset in the info panel, and exposes delete and export buttons whose
 * clicks raise events for the owner. The constructor shows the view and fills the panel from the
 * initial selection. Selection changes refresh the panel, and Close hides the view and clears the
 * panel. Input passed to this mode goes to a consumer queue that holds the info panel.
 */
using System;
using info;
using input2;
using input2.tools;
using ui6;
using vim;

public class ManageStampsRegularMode : IManageStampMode, IConsumer
{
	private IManageStampRegularUI ui;
	private EventedProperty<bool> isInfoVisible;
	private ManageStampsInfoPanel infoPanel;
	/// <summary>
	/// Like the click events below, this starts with an empty delegate, so raising it with no
	/// subscribers does not throw.
	/// </summary>
	public event Action<MarkerPreset> OnDuplicate = delegate {};
	
	public event Action OnDeleteClick = delegate {};
	public event Action OnExportClick = delegate {};
	
	
	private ToggleButtonData _deleteBtnData;
	private ToggleButtonData _exportBtnData;

	public ToggleButtonData deleteBtnData => _deleteBtnData;
	public ToggleButtonData exportBtnData => _exportBtnData;
	
	private ConsumersQueueAll queue;
	
	public ManageStampsRegularMode(ManageStampsSharedData shared,
		IStampListElement currentSelection,
		ManageStampsInfoPanel infoPanel,
		EventedProperty<bool> isInfoVisible,
		IManageStampRegularUI ui)
	{
		this.ui = ui;
		this.isInfoVisible = isInfoVisible;
		this.infoPanel = infoPanel;

		_deleteBtnData = new ToggleButtonData()
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(true),
			state = new EventedProperty<bool>(false),
			clickHandler = () => { OnDeleteClick(); }
		};
		_exportBtnData = new ToggleButtonData()
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(true),
			state = new EventedProperty<bool>(false),
			clickHandler = () => { OnExportClick(); }
		};

		ToggleView(true);
		UpdateInfo(currentSelection);
		InitHotkeys();
	}

	public void Close()
	{
		ToggleView(false);
		infoPanel.Refresh(null);
	}

	private void InitHotkeys()
	{
		queue = new ConsumersQueueAll("Select Stamp Mode", true);
		
		queue.Register(infoPanel);
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		queue.Consume(inputData);
	}

	void IConsumer.Fill(Input2Log log)
	{
		queue.Fill(log);
	}

	private void ToggleView(bool visible)
	{
		isInfoVisible.Value = visible;
		ui.ToggleCommonToolbarVisible(visible);
	}

	public ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.REGULAR;
	public bool IsInfoPanelVisible => true;

	public void HandleSelectionChanged(IStampListElement element)
	{
		UpdateInfo(element);
	}

	private void UpdateInfo(IStampListElement current)
	{
		bool found = false;

		if (current != null)
		{
			MarkerPreset csd = current.TryGetStampData();
			MarkerPreset csg = current.TryGetCategoryData();

			MarkerPreset main = null;
			MarkerPreset aux = null;

			// Stamp data takes priority. A stamp element shows its stamp preset, with its category
			// preset as the secondary entry. A category-only element shows the category preset
			// with no secondary entry. If neither yields a preset, or current is null, the panel
			// is cleared.
			if (csd != null)
			{
				main = csd;
				aux = csg;
			}
			else
			{
				main = csg;
				aux = null;
			}
			
			if (main != null)
			{
				// The action captures main, so a duplicate request from the panel raises
				// OnDuplicate with the preset that was shown when the panel was filled.
				Action dup = () =>
				{
					OnDuplicate(main);
				};
				
				ui.infoPanel.Refresh(new BasePresetInfoItem(main, aux, dup));
				found = true;
			}
		}

		if (found == false)
		{
			ui.infoPanel.Refresh(null);
		}
	}

	public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement)
	{
	}

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement)
	{
	}
}
