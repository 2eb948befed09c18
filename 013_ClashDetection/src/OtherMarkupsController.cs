/*
 * Draws the markups of other issues created on the sheet being edited, over that sheet and faded
 * by a transparency the user sets. Init sets up the view, binds the transparency slider to a
 * settings value, and hooks the preset drop-down and the show toggle. Start uses the slider object
 * that Init creates, so Init has to run first. Refresh caches the current issue, sheet and view,
 * subscribes to settings changes, reapplies opacity, reloads filters and presets, and then
 * rebuilds the drawn markups. Close removes the settings subscriptions.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using issue;
using markup;
using UnityEngine;
using ui.common;
using static ralveto.Project;
using settings;
using GalnotroNs;

public class OtherMarkupsController:MonoBehaviour
{

	/// <summary>
	/// Passed to the presets drop-down on each Refresh.
	/// </summary>
	private int dropDownVisibleItems =8;

    [SerializeField] private iGUIElement container;
	[SerializeField] private iGUIElement presetsDropDownContainer;
	[SerializeField] private PresetsDropDown presetsDropDown;
    [SerializeField] private ToggleButton showOtherMarkups;

    [Space]
    [SerializeField] private iGUIElement markupsTransparencySliderContainer;
	[SerializeField] private ui.FloatHorizontalSliderExtented markupsTransparencySliderUI;
	[SerializeField] private iGUIActionSliderValueChanged2 markupsTransparencySliderStrokeUpdater;
    [SerializeField] private RegularMarkupsView markupsTransparentView;

	//---------------------------------------

	MarkupsTransparencySliderLogic markupsTransparencySlider;
	/// <summary>
	/// Read from SettingsService on every access rather than stored, so subscribe and unsubscribe
	/// calls go to whatever settings object is current at that moment.
	/// </summary>
	private settings.Paramerters settings => SettingsService.Instance.CurrentSettings;

	/// <summary>
	/// Created in Init and reloaded in Refresh. It is only consulted when the selected drop-down
	/// entry carries a saved preset.
	/// </summary>
	private issue.filter.IssuesFilteringCore filteringCore;

	//----------------------------------
	// cached data
	MarkerComponent currentIssue;
	Sheet sheetDocument;
    ISheetView sheetView;

	//------------------------------------


	public void Init(MarkupsViewDecorator.TextureType texturetype)
    {
	    // Any later Refresh or RefreshMarkups dereferences these objects, so Init has to be called
	    // before them.
	    filteringCore = new issue.filter.IssuesFilteringCore();
        markupsTransparentView.Init(texturetype);
        //------------------
        markupsTransparencySlider = new MarkupsTransparencySliderLogic(() => settings.OtherMarkupsTransparencyEditMarkups,
                                                                       (val) => settings.OtherMarkupsTransparencyEditMarkups = val,
                                                                       (act) => settings.OnOtherMarkupsTransparencyEditMarkupsChanged += act);
	
	    //---------------
	    presetsDropDown.OnUserSelectedItem += RefreshMarkups;
	    //----------------
	    showOtherMarkups.clickCallback += delegate
	    {
		    // Only flips the stored setting. Once Refresh has subscribed, the setting's OnChanged
		    // calls HandleVisibilityChanged, which updates the button and redraws.
		    settings.ShowOtherMarkupsInEditMarkups.Value = !settings.ShowOtherMarkupsInEditMarkups.Value;
	    };
	}

	void Start()
	{
        //=================
        this.markupsTransparencySlider.SetSlider(this.markupsTransparencySliderUI, this.markupsTransparencySliderStrokeUpdater);
	}

	public void Refresh(markup.create.OpenData.IssueObject issueWrapper, Sheet sheetDocument, ISheetView sheetView)
	{
		// Subscribe unsubscribes first, so calling Refresh again does not register the handlers
		// twice.
		this.Subscribe();

		//------------------
		this.currentIssue = null;
		// With no wrapper there is no current issue, so every issue on the sheet counts as another
		// issue.
		if(issueWrapper != null)
		{
			this.currentIssue = issueWrapper.issue;
		}

		//===================
		this.sheetDocument = sheetDocument;
		this.sheetView     = sheetView;

		//===================
		this.HandleTransparencyChanged(this.settings.OtherMarkupsTransparencyEditMarkups);

		//---------------------------
		RefreshFilteringCore(this.filteringCore);

		//---------------------
		RefreshPresetsDropDown(this.presetsDropDown, this.dropDownVisibleItems);

		//-----------------------
		this.HandleVisibilityChanged(settings.ShowOtherMarkupsInEditMarkups.Value);
	}

	public void SetVisible(bool value)
	{
		this.container.enabled            = value;
		this.markupsTransparentView.Visible = value;
	} 

	public void Close()
	{
	    Unsubscribe();
	}

	private void Subscribe()
	{
		// Removing both handlers before adding them keeps exactly one registration of each
		// handler.
		this.Unsubscribe();

		//---------------------
		this.settings.ShowOtherMarkupsInEditMarkups.OnChanged     += this.HandleVisibilityChanged;
		this.settings.OnOtherMarkupsTransparencyEditMarkupsChanged         += this.HandleTransparencyChanged;
	}

	private void Unsubscribe()
	{
		this.settings.ShowOtherMarkupsInEditMarkups.OnChanged     -= this.HandleVisibilityChanged;
		this.settings.OnOtherMarkupsTransparencyEditMarkupsChanged         -= this.HandleTransparencyChanged;
	}

	public void SetImageRect(UnityEngine.Rect rect)
	{
		this.markupsTransparentView.SetImageRect(rect);
	}

	//-----------------------------
	// Ui => Model
	private void RefreshMarkups()
	{
		this.RefreshMarkups(this.currentIssue, this.sheetDocument, this.sheetView, this.settings.ShowOtherMarkupsInEditMarkups.Value);
	}

	/// <summary>
	/// Builds the list of packs to draw, but only when an entry is selected and the show setting is
	/// on. Otherwise the list stays empty and the view is cleared.
	/// </summary>
	private void RefreshMarkups(MarkerComponent currentIssue, ralveto.Project.Sheet sheetDocument, ISheetView sheetView, bool settingIsOn)
	{
		List<markup.IMarkupsPack> markupsPackList = new List<markup.IMarkupsPack>();
		PresetForDropDown selectedPresent = this.presetsDropDown.SelectedItem;
		if (selectedPresent != null && settingIsOn)
		{
			// An entry with a core is a saved preset, and it filters the full marker list. The
			// entry built from UserText.CustomFilter has no core, so it falls to the else branch,
			// which uses the list's own isFiltered flags.
			if (selectedPresent.core != null)
			{
				PresetCore core = selectedPresent.core;
				// The preset is applied before any MatchFilter call, so matching uses that
				// preset's rules.
				this.filteringCore.ApplyPreset(core.filteringPreset);

				List<MarkerComponent> issueList = Markers2.Instance.markers;
				if(sheetDocument != null)
				{
					string sheetUuid = sheetDocument.UUID;

					foreach(MarkerComponent issue in issueList)
					{
						if(IsOtherIssueCreatedOnSheet(currentIssue, issue, sheetUuid) && this.filteringCore.MatchFilter(issue))
						{
							// Issues that have no markups over the sheet are skipped rather than
							// added as null.
							markup.IMarkupsPack itemWrapper = issue.selectedMarkups.markupsOverSheet;
							if(itemWrapper != null)
							{
								markupsPackList.Add(itemWrapper);
							}
						}
					}
				}
			}
			else
			{
				// non-custom
				List<MarkerElement2> issueList = GUIMarkersList.Instance.MarkersList;

				if(sheetDocument != null)
				{
					string sheetUuid = sheetDocument.UUID;

					foreach (var el in issueList)
					{
						MarkerComponent issue = el.markerComponent;
						if (IsOtherIssueCreatedOnSheet(currentIssue, issue, sheetUuid) && !el.isFiltered)
						{
							markup.IMarkupsPack itemWrapper = issue.selectedMarkups.markupsOverSheet;
							if(itemWrapper != null)
							{
								markupsPackList.Add(itemWrapper);
							}
						}
					}
				}
			}
		}

		//------------------
		if(markupsPackList.Count > 0 && sheetView != null)
		{
			// Each pack is unpacked against the sheet's extents, and the results are merged into
			// one list that is drawn in a single Refresh on the view.
			List<IRawData> rawMarkups = new List<IRawData>();

			//---------------
			foreach(markup.IMarkupsPack markupsPack in markupsPackList)
			{
				List<IRawData> unpacklist = markupsPack.Unpack(sheetView.SheetExtents);
				rawMarkups.AddRange(unpacklist);
			}

			//--------------------
			this.markupsTransparentView.Refresh(rawMarkups, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect());
		}
		else
		{
			// Runs when nothing matched, the setting is off, or there is no sheet view, so markups
			// from an earlier state are not left on screen.
			this.markupsTransparentView.Clear();
		}
	}

	private void HandleVisibilityChanged(bool show)
	{
        // The toggle button uses state 1 for shown and 0 for hidden.
        this.showOtherMarkups.CurrentState = show?1:0;

        presetsDropDownContainer.setEnabled(show);
		markupsTransparencySliderContainer.setEnabled(show);

		//-------------------
		this.RefreshMarkups();
	}

	private void HandleTransparencyChanged(float transparency)
	{
		// Transparency is a percentage. A value of 0 gives opacity 1, 25 gives 0.75, and 100 gives
		// 0.
		this.markupsTransparentView.SetMarkupsOpacity(1f - transparency / 100f);
	}

	//-------------------------------

	private static void RefreshPresetsDropDown(PresetsDropDown presetsDropDown, int dropDownVisibleItems)
	{
		// Index 0 is always the custom entry inserted below, so saved presets shift down by one. A
		// filterIndex of 2 selects item 3, and a negative filterIndex leaves the custom entry
		// selected.
		int selectedIndex = 0;
        int filterIndex;
        List<PresetForDropDown> presets = IssueFiltersPanel.Instance.GetCopyOfCurrentPresets(out filterIndex).ConvertAll(delegate (PresetCore core)
		{
			return new PresetForDropDown(core);
		});
		presets.Insert(0, new PresetForDropDown(UserText.CustomFilter));

		if(filterIndex >= 0)
		{
			selectedIndex = filterIndex + 1;
		}

		presetsDropDown.Refresh(presets, dropDownVisibleItems, selectedIndex, false);
	}

	private static bool IsOtherIssueCreatedOnSheet(MarkerComponent currentIssue, MarkerComponent issue, string sheetUuid)
	{
		// The current issue is excluded by reference. When currentIssue is null, no issue is
		// excluded.
		return !(currentIssue != null && currentIssue == issue) && MarkersHelper.IsMarkerCreatedOnSheet(issue.data, sheetUuid);
	}

	private static void RefreshFilteringCore(issue.filter.IssuesFilteringCore core)
	{
		core.RefreshAllFilters();
	}
}
