/*
 * Sheet viewer item adding 2D and pages toggles, an initial page, a CDE-link check, loading, and
 * revision selection that can update page count and index.
 */
using UnityEngine;

namespace embedded_viewer
{
	public interface ISheetViewerItem : IViewerItem
	{
		IconButtonConnection ShowAs2DConnection();
		IGetEventedProperty<bool> GetIsPagesEnabledProp();

		int GetInitPageIndex();
		bool IsNotConnectedToSheetAndHasCdeLink( out CdeFileLink? cdeLink, out IGetEventedProperty<string> loadedPathProp);
		void LoadIn(SheetLoadInPresenterData1 data1);
		/// <summary>
		/// pagesCount and pageIndex are passed by ref, so a call may change the caller's values.
		/// </summary>
		void ResetToAndSelect(NN<RevisionStory.IEvvirelSheetRevizion> evvirelRevision,ref int? pagesCount,ref int pageIndex);
		void SelectRevision(NN<IRevisionItem> revisionItem,ref int? pagesCount,ref int pageIndex);
		ICanSelectMyLastVersionSheet CanSelectLastVersion();
	}
}
