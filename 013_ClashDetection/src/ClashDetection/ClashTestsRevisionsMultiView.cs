/*
 * Holds the scene references for the multi-test revision screen. It mirrors the single-test view,
 * with a filter, buttons, load-more component, gesture system, list builder and split scroll
 * areas, and adds a caption for displayed versions and a Name column. Rows are built from the
 * multi-revision main and additional prefabs instead of the single-test ones.
 */
using ClashDetection.ClashTestRevision;
using ClashDetection.MultiClashTestRevision;
using ClashDetection.TestPanel;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static vim.Marker;

namespace ClashDetection
{
	public class ClashTestsRevisionsMultiView : MonoBehaviour
	{
		public Canvas Canvas;

		public SimpleFilterViewImpl5 Filter;
		public Button ButtonClose;
		
		public Button ButtonRevert;
		public Text ButtonRevertCaption;

		public LoadMoreComponent LoadMoreComponent;

		[Header("Displaying Versions Caption")]
		public Text DisplayingVersionsCaption;

		public GestureSystem GestureSystem;
		
		public ui6.CustomHeightListBuilder5 ListBuilder;
		public Transform PresenterAddViewParent;

		public ScrollRect MainScrollRect;
		public LayoutElement MainScrollLayoutElement;
		public ScrollRect AddScrollRect;
		public ScrollRect AddHeadersScrollRect;
		
		[Header("Headers")]
		public ResizableHeader NameHeader;
		public ResizableHeader NumberHeader;
		public ResizableHeader DateTimeHeader;
		public ResizableHeader AuthorHeader;
		public ResizableHeader TotalClashesHeader;
		public ResizableHeader ClashGroupsHeader;
		public ResizableHeader IssuesHeader;
		
		[Header("Prefab")]
		public MultiRevisionMainView RevisionMainViewPrefab;
		public MultiRevisionAddView RevisionAddViewPrefab;
	}
}
