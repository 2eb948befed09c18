/*
 * Base contract for an embedded viewer item: evented name, offline and latest-version properties,
 * revision-history support, gallery and export buttons, and Close.
 */
using System;
using UnityEngine;

namespace embedded_viewer
{
	/// <summary>
	/// Four named actions declared next to the viewer item contract.
	/// </summary>
	public enum Operation
	{
		Activate,
		RevisionDoubleClick,
		RevisionMakeCurrent,
		Refresh,
	}

	
	public interface IViewerItem
	{
		IconToggleButtonConnection makeAvaliableOfflineConnection();
		IGetEventedProperty<string> GetNameProp();
		IGetEventedProperty<bool> IsOfflineProp();
		IGetEventedProperty<DateTime?> OfflineSyncDateProp();

		RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();
		/// <summary>
		/// Nullable, so a third state besides true and false is available.
		/// </summary>
		IGetEventedProperty<bool?> IsLatestVersionProp();
		IconButtonConnection GetShowInCdeGalleryConnection();

		bool SupportsRevisions { get; }
		IGetEventedProperty<string> HistoryID { get; }
		IGetEventedProperty<string> HistoryIDAux { get; }
		IIconButtonConnection GetExportConnection();
		void Close();
	}
}
