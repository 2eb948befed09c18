/*
 * Holds the scene references that the single-test revision controller reads: canvas, filter, close
 * and revert buttons, load-more component, gesture system and list builder. Two scroll areas
 * separate the Number column from the other columns, six resizable headers match the controller's
 * header types, and two prefabs build each row's main part and additional part.
 */
using ClashDetection.ClashTestRevision;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class ClashTestRevisionSingleView : MonoBehaviour
	{
		public Canvas Canvas;
		
		public SimpleFilterViewImpl5 Filter;
		public Button ButtonClose;
		
		public Button ButtonRevert;
		public Text ButtonRevertCaption;

		public LoadMoreComponent LoadMoreComponent;
		
		public Text TextNameCaption;

		public GestureSystem GestureSystem;
		
		public CustomHeightListBuilder5 ListBuilder;
		public Transform PresenterAddViewParent;

		public ScrollRect MainScrollRect;
		public LayoutElement MainScrollLayoutElement;
		public ScrollRect AddScrollRect;
		public ScrollRect AddHeadersScrollRect;
		
		[Header("Headers")]
		public ResizableHeader NumberHeader;
		public ResizableHeader DateTimeHeader;
		public ResizableHeader AuthorHeader;
		public ResizableHeader TotalClashesHeader;
		public ResizableHeader ClashGroupsHeader;
		public ResizableHeader IssuesHeader;
		
		[Header("Prefab")]
		public RevisionMainView RevisionMainViewPrefab;
		public RevisionAddView RevisionAddViewPrefab;
	}
}
