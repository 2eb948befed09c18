/*
 * Fills an item info panel for the selected gallery item by forwarding computed state to an
 * ICdeInfoView. Refresh fans out to the parameter grid, the preview image or icon, the open issues
 * count, the offline toggle and two button handlers; a null model hides and clears the view
 * instead. Parameter data may arrive in two steps: instant data first, then a download whose
 * completion callback repaints the grid and clears the loading flag mirrored into the view.
 * Thumbnail loads are tagged with a token so that only the latest request may update the preview.
 */
using cde;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using loader;
using aux;
using cde.maingallery;
using paramData;

public class CdeInfoFassad : ICdeInfoFassad
{
	private ICdeInfoView view;
	/// <summary>
	/// Each thumbnail load creates a new object here; a load callback compares its captured copy
	/// with this field and drops its result once another load or Refresh has replaced it.
	/// </summary>
	private object currentLoadingThumbnail_token;
	private DocIssuesTracker docIssuesTracker;
	public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;
	public event Action OnOpenAsDoc;
	public event Action OnOpenFileFolder;
	public CdeInfoFassad(ICdeInfoView view)
	{
		this.view = view;
		docIssuesTracker = DocIssuesTracker.Instance;
		// Every change of the loading property is pushed to the view's own loading value.
		loading.OnChanged += x => this.view.loading.Value = loading.Value;
		currentObject = null;
	}

	public void HideAndClear()
	{
		view.HideAndClear();
		currentObject = null;
		displayingParamDatas.Clear();
	}

	public void Refresh(IMainGalleryItemModel model)
	{
		// Cleared first so a thumbnail load still pending for the previous item can no longer
		// update the preview, even if the new item starts no load.
		currentLoadingThumbnail_token = null;
		if( model == null )
		{
			HideAndClear();
			return;
		}
		RefreshParamDataProvider( model.GetInfoDataProvider() );
		ResolveAndRefreshImage( model );
		RefreshRelatedIssues(model);
		RefreshAvailableOffline(model);
		RefreshOpenAsDocButton(model);
		RefreshOpenFileFolderButton(model);
	}
	/// <summary>
	/// Returns early when the provider is the same instance or wraps the same source object, so
	/// re-selecting an item keeps its data and any download in progress. Otherwise it unsubscribes
	/// from the old provider, shows the instant data and, if more data is needed, sets loading and
	/// subscribes before starting the download, so a completion raised during the call is still
	/// caught.
	/// </summary>
	private void RefreshParamDataProvider( PropertyGridDataProviderBase newParamDataProvider)
	{
		if( currentObject == newParamDataProvider)
			return;
		if(currentObject != null && newParamDataProvider != null && currentObject.SourceObjectEquals(newParamDataProvider))
			return;
		if(currentObject != null)
			currentObject.OnDownloadFinished -= DownloadFinishedCallBack;

		currentObject = newParamDataProvider;
		loading.Value = false;
		displayingParamDatas.Clear();
		if( currentObject != null )
		{
			displayingParamDatas.AddRange(currentObject.GetInstantParamDatas());
			if( currentObject.RequiresExtraDownload)
			{
				loading.Value = true;
				currentObject.OnDownloadFinished += DownloadFinishedCallBack;
				currentObject.DownloadExtraParamDatas();
			}
		}
		view.RefreshAllCustomParams(displayingParamDatas);
	}

	/// <summary>
	/// Ignores completions from providers that are no longer current, then rebuilds the list from
	/// the provider and repaints the grid.
	/// </summary>
	void DownloadFinishedCallBack( IPropertyGridDataProvider sender)
	{
		if( currentObject == sender)
		{
			loading.Value = false;
			displayingParamDatas.Clear();
			displayingParamDatas.AddRange( currentObject.GetInstantParamDatas() );
			view.RefreshAllCustomParams(displayingParamDatas);
		}
	}

	private EventedProperty<bool> loading = new EventedProperty<bool>(false);

	/// <summary>
	/// Example: AvailableOffline set and Has2DSheet clear gives disableOnlyEnable true and
	/// isEnabled true; both flags clear gives disableOnlyEnable true and isEnabled false.
	/// </summary>
	private void RefreshAvailableOffline(IMainGalleryItemModel model)
	{
		var disableOnlyEnable = false;
		var isEnabled = false;
		var isVisible = false;
		Action<bool> clickHandler = null;
		if (model != null)
		{
			var flags = model.ItemFlags;
			var fileAvailableOffline = (flags & cde.util.CDEItemFlags.AvailableOffline) != 0;
			var has2DSheet = (flags & cde.util.CDEItemFlags.Has2DSheet) != 0;

			disableOnlyEnable = !has2DSheet;
			isEnabled = fileAvailableOffline || has2DSheet;
			isVisible = true;
			clickHandler = HandleAvailableOfflineClick;
		}

		view.RefreshAvaliableOffline(disableOnlyEnable, isEnabled, isVisible, clickHandler);
	}

	/// <summary>
	/// A null handler is passed when the item has no sheet document.
	/// </summary>
	private void RefreshOpenAsDocButton(IMainGalleryItemModel model) 
	{
		Action handler = null;
		if (model != null && model.sheetDoc != null) 
		{
			handler = () => 
			{
				OnOpenAsDoc?.Invoke();	
			};
		}
		view.RefreshOpenAsDocButton(handler);
	}

	private void RefreshOpenFileFolderButton(IMainGalleryItemModel model) 
	{
		Action handler = null;
		if (model != null) 
		{
			handler = () => 
			{
				OnOpenFileFolder?.Invoke();	
			};
		}
		view.RefreshOpenFileFolderButton(handler);
	}
	
	private void HandleAvailableOfflineClick(bool shouldBeAvailable)
	{
		OnChangeSelectedItemAvailableOfflineRequested?.Invoke(shouldBeAvailable);
	}

	/// <summary>
	/// Folders get the folder icon, items with a thumbnail loader start a download, and anything
	/// else gets an icon chosen by file extension.
	/// </summary>
	private void ResolveAndRefreshImage(IMainGalleryItemModel model)
	{
		if (model.IsFolder)
		{
			RefreshIcon(true, string.Empty);
			return;
		}
		
		var loadCdeThumbnail = model.GetThumbnailLoader();
		
		if (loadCdeThumbnail != null)
		{
			DownloadItemThumbnail(model.FileExtension, loadCdeThumbnail);
			return;			
		} 
		RefreshIcon(false, model.FileExtension);
	}

	/// <summary>
	/// The view shows a loading preview until the callback runs; an empty or missing path, or a
	/// texture that fails to load, falls back to the extension icon.
	/// </summary>
	private void DownloadItemThumbnail(string extension, ILoader<string> textureLoader)
	{
		view.SetLoadingPreview();
		currentLoadingThumbnail_token = new object();
		var local_token = currentLoadingThumbnail_token;
		textureLoader.Load( path => 
		{
			if (local_token == currentLoadingThumbnail_token)
			{
				UnityEngine.Texture2D texture = null;
				if (!string.IsNullOrEmpty(path) && File.Exists(path))
				{
					texture = TextureOperations.LoadTexture(path, true);
				}
				if(texture != null)
				{	
					view.RefreshPreviewImage(texture);
					return;
				}
				RefreshIcon(false, extension);
			}
		});
	}

	private void RefreshIcon(bool trueFolder_falseIcon, string extension)
	{
		view.RefreshIcon(trueFolder_falseIcon, extension);
	}

	/// <summary>
	/// Count is 0 for folders, the number of issues not Closed when the id has a file id and is
	/// tracked, 0 without a click handler when it is not tracked, and null when the item yields no
	/// id.
	/// </summary>
	private void RefreshRelatedIssues(IMainGalleryItemModel model)
	{
		int? count = null;
		Action ClickHandler = null;
		if (model.IsFolder)
		{
			count = 0;
		}
		else if (model?.TryGetCdeId() is CDEId id) 
		{
			CDEData doc;
			int left = 0;
			if (id.fileId != null && docIssuesTracker.Doc2Issues.TryGetValue(id, out doc))
			{
				left = doc.issues.Count(issue => issue.data.Status != vim.Marker.StatusEnum.Closed);
				ClickHandler = () => OpenIssuesTrackerWithFilter(id);
			}
			count = left;
		}
		RefreshRelatedIssues(count, ClickHandler);
	}

	private void RefreshRelatedIssues(int? count, Action ClickHandler)
	{
		view.RefreshRelatedIssues(count, ClickHandler);
	}
	
	/// <summary>
	/// The issue tracker screen is opened first, then the filter is set to issues attached to this
	/// document id.
	/// </summary>
	private void OpenIssuesTrackerWithFilter(CDEId id)
	{
		var logic = LSingleton<ui.screens.SceneScreenLogic>.Instance;
		logic.OpenWithIssueTracker();
		Singleton<IssueFiltersPanel>.Instance.SetFilterByAttachedDocs(id);
	}

	IPropertyGridDataProvider currentObject
	{
		get;
		set;
	}

	private List<IParamData> displayingParamDatas = new List<IParamData>();
}
