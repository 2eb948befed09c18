/*
 * Holds the scene references that ArchivedClashTestsScreen reads: its canvas, filter, buttons,
 * caption, gesture system, list builder, the main and additional scroll areas, the nine resizable
 * column headers and the two row prefabs. It has no logic of its own; it exists so the screen can
 * reach these objects.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.ArchivedTestsScreen;
using ui6;

namespace ClashDetection
{
    public class ArchivedClashTestsScreenView : MonoBehaviour
    {
        //Screen
        public Canvas Canvas;
        public SimpleFilterViewImpl5 Filter;
        public Button ButtonClose;
        public Button ButtonRestore;
        public Text ClashTestsCaption;
        public GestureSystem GestureSystem;
        public CustomHeightListBuilder5 ListBuilder;
        
        /// <summary>
        /// Passed to every presenter through the context as the parent for its additional-columns
        /// row view.
        /// </summary>
        public Transform PresentersAddViewParent;

        public ScrollRect MainScrollRect;
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect AddScrollRect;
        public ScrollRect AddHeadersHorizontalScrollRect;

        /// <summary>
        /// NameHeader becomes the screen's main column; the other eight are the additional columns.
        /// </summary>
        [Header("Headers")]
        public ResizableHeader NameHeader;
        public ResizableHeader NumberHeader;
        public ResizableHeader DeletedAtHeader;
        public ResizableHeader DeletedByHeader;
        public ResizableHeader CreatedAtHeader;
        public ResizableHeader CreatedByHeader;
        public ResizableHeader TotalClashesHeader;
        public ResizableHeader ClashGroupsHeader;
        public ResizableHeader IssuesHeader;

        [Header("Prefabs")]
        public ArchivedTestMainView ArchiverPresenterMainViewPrefab;
        public ArchivedTestAddView ArchiverPresenterAddViewPrefab;
    }
}
