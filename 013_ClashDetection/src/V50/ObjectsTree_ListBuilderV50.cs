/*
 * Shows a tree of nodes as a flat, virtualized list split across two scroll views, a checkbox
 * column and a main column, whose vertical positions are kept in step. Views are created only for
 * rows near the viewport. Each frame, Update ticks the height observers and then runs three
 * passes. The dirty pass re-lays out rows when a dirty flag is set or the scroll moved. The width
 * pass resizes the width container once scrolling settles. The selection pass rebuilds highlight
 * intervals over several frames under a time budget. A pinned header shows the parent folder of
 * the topmost row. Init must run before Update, because it builds the observers and the scroll
 * lists that Update and the scroll callbacks use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;


namespace V50 {
	public class ObjectsTree_ListBuilderV50 : MonoBehaviour {
		/// <summary>
		/// Row height in pixels, shared by every row kind and set by AdjustForCurrentPlatform.
		/// Every y position and scroll index here is a multiple of it.
		/// </summary>
		private int elemHeight;

		/// <summary>
		/// Indent added per tree depth. Info and loader rows add their own offset on top of their
		/// parent's child depth. For example, an info row under a top-level node gets startOffset +
		/// 8 + 42.
		/// </summary>
		private readonly int offsetSetting = 8;
		private readonly int infoElementOffset = 42;
		private readonly int loaderElementOffset = 23;

		[SerializeField]
		private int startingPool = 10;
		[SerializeField]
		private int extraRowsCount = 2;
		[SerializeField]
		private float updateInterval = .2f;
		/// <summary>
		/// Rows that currently own views, in top-to-bottom order. The order is what makes the
		/// border logic in RefreshAllViewsSelectionBorders correct.
		/// </summary>
		List<ObjectsTreeNode> currentVisibleList = new List<ObjectsTreeNode>();
		private int startOffset;

		[SerializeField]
		private RectTransform currentFolderContainerCheckbox;
		[SerializeField]
		private RectTransform currentFolderContainerMain;

		[SerializeField]
		private RectTransform widthContainer;

		[SerializeField]
		public MyScroll scrollLeft;
		[SerializeField]
		public MyScroll scrollMiddle;
		
		[SerializeField]
		private IntervalsHighlight selections;

		[NonSerialized]
		private bool isEnabled;
		
		[SerializeField]
		private ObjectsTreeElementViewMain itemPrefabMain;
		[SerializeField]
		private ObjectsTreeElementViewCheckbox itemPrefabCheckbox;
		[SerializeField]
		private ObjectsTreeLoaderViewMain loaderItemPrefabMain;
		[SerializeField]
		private ObjectsTreeLoaderViewCheckbox loaderItemPrefabCheckbox;
		[SerializeField]
		private ObjectsTreeInfoViewMain infoItemPrefabMain;
		[SerializeField]
		private ObjectsTreeInfoViewCheckbox infoItemPrefabCheckbox;

		[SerializeField]
		private bool editorClear;
		[SerializeField]
		private bool listIsDirty;
		[SerializeField]
		private bool selectionDirty;
		[SerializeField]
		private bool needRefreshWdth;
		private bool needRefreshWdthNextFrame;
		
		[Header("pixel perfect")]
		[SerializeField]
		private Canvas pixelPerfectCanvas;
		[SerializeField]
		private float restorePixelPerfectAfterXSecondsNotMoving = .3f;
		private DateTime lastDirtyRefresh;
		/// <summary>
		/// Starts at -1, outside the 0..1 normalized range, so the first poll always counts as a
		/// change.
		/// </summary>
		private float lastUpdatePosition = -1;
		private float renderDistance = 100;

		private ObjectsTreeNodeRegular root;
		/// right view, content of this node
		private ObjectsTreeNodeRegular currentFolder;

		private float scrollCurrentTime;

		/// <summary>
		/// The scroll the user last touched; followers copy its normalized position in UpdScrolls.
		/// </summary>
		private MyScroll main;
		private List<MyScroll> followers;
		private List<MyScroll> allScrolls;

		/// <summary>
		/// Watches the selection container's height. The delayer collapses its events over one
		/// second into a single selectionDirty mark.
		/// </summary>
		private HeightChangeObserver heightChangeObserver;
		private EventStackDelayer heightEventsDelayer;


		public void Init() {
			AdjustForCurrentPlatform();
			heightChangeObserver = new HeightChangeObserver(selections.container);
			heightEventsDelayer = new EventStackDelayer(stackEventsForXSeconds: 1, eventHolder: heightChangeObserver);
			heightEventsDelayer.OnChanged += HeightEventsDelayer_OnChanged;

			// allScrolls must exist before RebuildScrolls, which copies it to build the followers
			// list.
			allScrolls = new List<MyScroll> { scrollLeft, scrollMiddle };
			RebuildScrolls(scrollMiddle);
			((MyScrollbar)scrollMiddle.verticalScrollbar).touch += () => RebuildScrolls(scrollMiddle);
			
			foreach (var scr in allScrolls) {
				MyScroll s = scr;
				// Touching any scroll makes it the leader; its per-frame update callback pushes
				// its position to the others.
				s.act += () => RebuildScrolls(s);
				s.upd += UpdScrolls;
			}
		}

		private void AdjustForCurrentPlatform() {
			elemHeight = HelperV5.UIElementHeight;
			itemPrefabMain .SetHeight(elemHeight);
			itemPrefabCheckbox.SetHeight(elemHeight);
			loaderItemPrefabMain.SetHeight(elemHeight);
			loaderItemPrefabCheckbox.SetHeight(elemHeight);
			infoItemPrefabMain .SetHeight(elemHeight);
			infoItemPrefabCheckbox.SetHeight(elemHeight);
			// The checkbox column is hidden when the platform does not need checkboxes. UpdScrolls
			// skips its zero-position snap for an inactive follower.
			scrollLeft.gameObject.SetActive(HelperV5.IsCheckboxesRequired);
		}

		void HeightEventsDelayer_OnChanged() {
			selectionDirty = true;
		}

		internal void RefreshAllViews() {
			currentFolder?.RefreshView();
			foreach (var v in currentVisibleList) {
				v.RefreshView();
			}
		}

		void UpdScrolls() {
			foreach (var f in followers) {
				if (!Mathf.Approximately(f.verticalNormalizedPosition, main.verticalNormalizedPosition)) {
					f.verticalNormalizedPosition = main.verticalNormalizedPosition;
				}
				// to escape timing data desinchornization when scrolled to 0 position
				if (f.gameObject.activeSelf && Mathf.Approximately(main.verticalNormalizedPosition,0)) {
					// Both contents are snapped to y 0 only when they disagree, so rows in the two
					// columns stay aligned at the top.
					if (main.content.anchoredPosition.y != f.content.anchoredPosition.y) {
						main.content.anchoredPosition = new Vector2(main.content.anchoredPosition.x, 0);
						f.content.anchoredPosition = new Vector2(f.content.anchoredPosition.x, 0);
					}
				}
			}
		}

		void RebuildScrolls(MyScroll interacted) {
			// The followers list is rebuilt only when the leader changes, so repeated interaction
			// with the same scroll allocates nothing.
			if (main != interacted) {
				main = interacted;
				followers = new List<MyScroll>(allScrolls);
				followers.Remove(interacted);
			}
		}

		// Use this for initialization
		protected virtual void Start () {
			// create pools for both item types
			ObjectPoolExtensions.CreatePool(itemPrefabMain.gameObject, startingPool);
			ObjectPoolExtensions.CreatePool(itemPrefabCheckbox.gameObject, startingPool);

			// Depends on elemHeight, which AdjustForCurrentPlatform sets inside Init.
			renderDistance = extraRowsCount * elemHeight;
		}

		// is updating to render elements
		public bool IsActive {
			get { return isEnabled; }
			set {
				isEnabled = value;
				// Enabling marks the list dirty, so the first active frame rebuilds even if
				// nothing changed while inactive.
				if (isEnabled) {
					SetDirty();
				}
			}
		}

		public void LinkRootNode(ObjectsTreeNodeRegular tree) {
			this.root = tree;
			SetDirty();
		}
		
		public void SetDirty() {
			this.listIsDirty = true;
		}

		public void SetSelectionLineDirty() {
			this.selectionDirty = true;
		}

		public void SetWidthDirsty() {
			this.listIsDirty = true;
			this.needRefreshWdth = true;
			// Besides the immediate request, this flag re-arms needRefreshWdth at the end of the
			// next WidthRefreshUpdate, so the width is measured once more after the current pass.
			needRefreshWdthNextFrame = true;
		}

		public void Clear() {
			// The pinned folder is dropped first so its views return to the scroll contents before
			// every node, root included, is released.
			SetCurrentFolderFromElement(null);
			foreach (var item in root.GetRecursiveEnumerationAll()) {
				item.Release();
			}
		}

		// Update is called once per frame
		void Update () {
			if (!IsActive) {
				return;
			}
			
			if (editorClear) {
				editorClear = false;
				Clear();
				SetDirty();
			}

			// Observers tick before DirtyUpdate so a selectionDirty mark raised this frame is
			// handled in the same frame.
			heightChangeObserver.Tick();
			heightEventsDelayer.Tick();
			DirtyUpdate();
			WidthRefreshUpdate();
			SelectionIntervalsUpdate();
		}

		void DirtyUpdate() {
			scrollCurrentTime -= Time.deltaTime;

			var curr = scrollMiddle.verticalNormalizedPosition;
			var isChanged = listIsDirty || selectionDirty;
			// With no dirty flag, the scroll position is polled only when the interval expires. An
			// interval of 0.2 s allows at most five polls per second, and movements under 1e-6 are
			// ignored.
			if (!isChanged && scrollCurrentTime <= 0) {
				scrollCurrentTime = updateInterval;
				isChanged |= Math.Abs(lastUpdatePosition - curr) >= 1e-6;
			}

			if (isChanged) {
				// The normalized position can leave 0..1 during elastic overscroll; it is clamped
				// before being stored.
				if (curr < 0 || curr > 1) {
					scrollMiddle.verticalNormalizedPosition = Mathf.Clamp01(curr);
				}
				
				lastUpdatePosition = scrollMiddle.verticalNormalizedPosition;
				RefreshElementsVisibility();
				RefreshAllViewsSelectionBorders();
				// Every refresh schedules a width pass, which WidthRefreshUpdate runs once 0.2 s
				// pass without another refresh.
				needRefreshWdth = true;
				lastDirtyRefresh = DateTime.Now;
			}
			
			// scrolling with mouse wheel is expensive (antialiasing is on) so we need this
			pixelPerfectCanvas.pixelPerfect = (DateTime.Now - lastDirtyRefresh).TotalSeconds
			                                  > restorePixelPerfectAfterXSecondsNotMoving;
		}

		public bool IsCurrentFolder(ObjectsTreeNodeRegular node) {
			return currentFolder == node;
		}
		
		/// <summary>
		/// Works in two passes. The first finds the row at the top of the viewport to choose the
		/// pinned folder. The second lays out all rows from y 0, giving views only to rows
		/// overlapping [min, max]. For example, with top offset 400, viewport 300 and
		/// renderDistance 80, the window is 320..780.
		/// </summary>
		void RefreshElementsVisibility() {
			currentVisibleList.Clear();

			//find what node begins the top of the block of visible elements
			float y;
			float min;
			float max;
			var heightOffset = UIHelper.TopOffset(scrollMiddle);
			{
				min = heightOffset - renderDistance;
				max = heightOffset + scrollMiddle.viewport.rect.height + renderDistance;
				ObjectsTreeNodeRegular element;
				( y, element) = FindTreeTopElement(heightOffset);
				SetCurrentFolderFromElement(element);
				// The y from the search pass is discarded because layout always restarts at the
				// top of the content.
				y = 0;
			}

			if (root.children != null) {
				for (int i = 0; i < root.children.Count; ++i) {
					y = UpdateTree(currentVisibleList, y, root.children[i], startOffset, min, max);
				}
			}
			
			//when directory opened the height of it is wrong somehow
			listIsDirty = UIHelper.SetAreaHeight(y, scrollMiddle, scrollMiddle.content, scrollMiddle.GetComponent<RectTransform>());
			// Both columns get the same content height, so one normalized position maps to the
			// same row in each.
			allScrolls.ForEach(f => f.content.sizeDelta = new Vector2(f.content.sizeDelta.x, y));
			
			if (selectionDirty) {
				selectionDirty = false;
				RefreshSelectionsHighlight(y);
			}
		}

		public void RefreshAllViewsSelectionBorders() {
			ObjectsTreeNode top = null;
			foreach (var obj in currentVisibleList) {
				// Each row is told whether the row directly above it has selection borders; the
				// first row gets false.
				var showTop = top?.HasSelectionBorders() ?? false;
				obj.RefreshSelectionBorders(showTop);
				top = obj;
			}
		}

		/// <summary>
		/// Resume point for the incremental highlight pass: the next index in the flattened
		/// enumeration and its y.
		/// </summary>
		struct SelectionIntervalsPause {
			public int index;
			public float y;
		}
		private SelectionIntervalsPause? pauseDataP;

		private const int MILLISECONDS_PER_FRAME_FOR_SELECTION_UPDATE = 70;
		/// <summary>
		/// Each frame re-enumerates the whole tree, skipping entries before the saved index. It
		/// adds a highlight interval of one row height for each selected entry and advances y by
		/// one row per entry. When a frame exceeds 70 ms, it saves the resume point; when the
		/// enumeration ends, it calls Finish.
		/// </summary>
		private void SelectionIntervalsUpdate() {
			if (pauseDataP == null) { 
				return;
			}

			var pData = pauseDataP.Value;

			var allEnumeration = root.GetRecursiveEnumerationAllWithoutSelf();
			
			var index = pData.index;
			float y = pData.y;
			var pause = false;
			
			Stopwatch s = new Stopwatch();
			s.Start();
			var idx = 0;
			foreach (var o in allEnumeration) {
				if (idx >= index) {
					if (o.IsSelectedInIntervals) {
						selections.AddElement(y, elemHeight);
					}

					y += elemHeight;
				}

				++idx;
				// The budget is checked after idx is incremented, so the saved index is the first
				// unprocessed entry. For example, stopping after entry 5 saves 6.
				if (s.ElapsedMilliseconds > MILLISECONDS_PER_FRAME_FOR_SELECTION_UPDATE) {
					pause = true;
					break;
				}
			}
			s.Stop();

			if (!pause) {
				pauseDataP = null;
				selections.Finish();
			} else {
				pauseDataP = new SelectionIntervalsPause {index = idx, y = y}; 
			}

		}

		void RefreshSelectionsHighlight(float totalHeight) {
			selections.Clear();
			pauseDataP = null;
			
			// The incremental pass is scheduled only when the content is taller than the highlight
			// container reports; otherwise the highlight stays cleared.
			if (totalHeight > selections.GetContainerSize()) {
				selections.Prepare(totalHeight);
				
				pauseDataP = new SelectionIntervalsPause { y = 0, index = 0};
			}
		}

		/// refresh current folder content, move it from right view part to left (like clearing)
		/// @param node - element on top of what folder content will be displayed in right view part
		void SetCurrentFolderFromElement(ObjectsTreeNodeRegular node) {
			// An expanded folder at the top already shows its own row, so no header is pinned for
			// it.
			if (node != null && node.IsExpandedFolder) {
				node = null;
			}
			
			var parentNodeToContain = node?.parent;
			// Top-level rows have no pinned folder, and a null node clears the header. When the
			// folder changes, the old one's views go back into the scroll contents and the new one
			// is built in the header containers at 0,0.
			if (parentNodeToContain == root) {
				parentNodeToContain = null;
			}
			if (parentNodeToContain != currentFolder) {
				if (currentFolder != null) {
					currentFolder.MoveViewItemsToTransforms(scrollLeft.content, scrollMiddle.content);
				}
				
				currentFolder = parentNodeToContain;

				if (currentFolder != null) {
					currentFolder.Create(itemPrefabCheckbox, currentFolderContainerCheckbox, 
							itemPrefabMain, currentFolderContainerMain);
					currentFolder.MoveViewItemsToTransforms(currentFolderContainerCheckbox, currentFolderContainerMain);
					currentFolder.SetPosition(0,0);
				}
			}
		}
		
		(float,ObjectsTreeNodeRegular) FindTreeTopElement(float scrollPosition) {
			float y = 0;

			if (root.children != null) {
				for (int i = 0; i < root.children.Count; ++i) {
					var tuple = FindTopElement(y, root.children[i], scrollPosition);
					y = tuple.Item1;
					if (tuple.Item2 != null) {
						return tuple;
					}
				}
			}
			return (0, null);
		}

		(float,ObjectsTreeNodeRegular) FindTopElement(float y, ObjectsTreeNodeRegular element, float scrollPosition) {
			float save = y;
			y += elemHeight;
			// The lower bound is strict. With a row height of 40 and a scroll of 80, the row at 80
			// is skipped and the row at 120 (≤ 160) is returned.
			if (scrollPosition < save && save <= scrollPosition + 2 * elemHeight) {
				return (y, element);
			}

			if (element.IsExpanded) {
				if (element.infoElement!= null) {
					y += elemHeight;
				}

				if (element.children != null) {
					for (int i = 0; i < element.children.Count; ++i) {
						var tuple = FindTopElement(y, element.children[i], scrollPosition);
						y = tuple.Item1;
						if (tuple.Item2 != null) {
							return tuple;
						}
					}
				}

				if (element.loaderChildrenElement != null) {
					y += elemHeight;
				}
			}

			return (y, null);
		}

		// offset == depth, y == height
		float UpdateTree(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeNodeRegular element, int offset, float min, float max) {
			float save = y;
			float newY = y + elemHeight;

			if (element != currentFolder) {
				// A row is kept when [save, newY] overlaps [min, max]. With min 320, the row at
				// 280..320 is kept and the row at 240..280 is released.
				if (newY < min || save > max) {
					element.Release();
				} else {
					element.offset = offset;
					CreateViewAndUpdatePosition(save, element);
					currentVisibleList.Add(element);
				}

			} else {
				element.offset = offset;
				CreateViewAndUpdatePosition(0, element);
				currentVisibleList.Add(element);
			}

			y = newY;
			if (element.IsExpanded) {
				// Info, child and loader rows under an expanded node are one depth deeper, laid
				// out in that order.
				var offsetSetted = offset + offsetSetting;

				if (element.infoElement!= null) {
					y = UpdateInfoElement(currentVisibleList, y, element.infoElement, offsetSetted, min, max);
				}

				if (element.children != null) {
					for (int i = 0; i < element.children.Count; ++i) {
						y = UpdateTree(currentVisibleList, y, element.children[i], offsetSetted, min, max);
					}
				}

				if (element.loaderChildrenElement != null) {
					y = UpdateLoaderElement(currentVisibleList, y, element.loaderChildrenElement, offsetSetted, min, max);
				}
			}

			return y;
		}

		float UpdateInfoElement(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeInfoNode element, int offset, float min, float max) {
			// Same window test as regular rows, with the info indent added.
			float save = y;
			float newY = y + elemHeight;
			if (newY < min || save > max) {
				element.Release();
			} else {
				element.offset = offset + infoElementOffset;
				CreateViewAndUpdatePosition(save, element);
				currentVisibleList.Add(element);
			}

			y = newY;
			return y;
		}

		float UpdateLoaderElement(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeLoaderChildrenNode element, int offset, float min, float max) {
			// Same window test as regular rows, with the loader indent added.
			float save = y;
			float newY = y + elemHeight;
			if (newY < min || save > max) {
				element.Release();
			} else {
				element.offset = offset + loaderElementOffset;
				CreateViewAndUpdatePosition(save, element);
				currentVisibleList.Add(element);
			}

			y = newY;
			return y;
		}

		void CreateViewAndUpdatePosition(float y, ObjectsTreeInfoNode element) {
			// Views are created lazily in the scroll contents, only for rows inside the window;
			// rows outside it are released by the layout walk.
			if (!element.IsViewExist) {
				element.Create(infoItemPrefabCheckbox, scrollLeft.content, infoItemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(x: 0, y: y);
		}

		void CreateViewAndUpdatePosition(float y, ObjectsTreeLoaderChildrenNode element) {
			if (!element.IsViewExist) {
				element.Create(loaderItemPrefabCheckbox, scrollLeft.content, loaderItemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(0, y);
		}

		void CreateViewAndUpdatePosition(float y, ObjectsTreeNodeRegular element) {
			if (!element.IsViewExist) {
				element.Create(itemPrefabCheckbox, scrollLeft.content, 
						itemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(0, y);
		}



		void WidthRefreshUpdate() {
			// Width is not measured while the list is dirty or within 0.2 s of the last refresh,
			// so continuous scrolling does not re-measure every frame.
			if (!listIsDirty) {
				if (needRefreshWdth){
					if ((DateTime.Now - lastDirtyRefresh).TotalSeconds > .2f) {
						needRefreshWdth = false;
						RefreshElementsWidth();
					}
				}
			}

			// Handled after the check above, so a SetWidthDirsty request survives a width pass in
			// the same frame and runs again later.
			if (needRefreshWdthNextFrame) {
				needRefreshWdthNextFrame = false;
				needRefreshWdth = true;
			}
		}
		void RefreshElementsWidth() {
			var padding = 12;

			// Adds 12 px of padding. A widest row of 350 gives 362, which a 500 px viewport raises
			// to 500.
			var width = GetMaxWidth(root) + padding;
			
			// at least as wide as the visible area
			var fitWidth = Mathf.Max(scrollMiddle.viewport.rect.width, width);
			
			if (widthContainer.sizeDelta.x != fitWidth) {
				widthContainer.sizeDelta = new Vector2(fitWidth, widthContainer.sizeDelta.y);
			}
		}

		/// <summary>
		/// Takes the largest preferred width over the node and its descendants, descending only
		/// into expanded nodes. Nodes with no preferred width are ignored, and -1 means none was
		/// found.
		/// </summary>
		private float GetMaxWidth(ObjectsTreeNodeRegular doc) {
			float maxwidth = -1;
			var self = doc.GetPreferredWidth();
			if (self != null) {
				maxwidth = self.Value;
			}
			if (doc.IsExpanded) {
				if (doc.children != null) {
					for (int i = 0; i < doc.children.Count; ++i) {
						var value = GetMaxWidth(doc.children[i]);
						if (value > maxwidth) {
							maxwidth = value;
						}
					}
				}
			}
			return maxwidth;
		}

		public enum FocusOptions {
			CENTER_ON_ELEMENT, 
			ELEMENT_TO_THE_TOP,
			ELEMENT_TO_THE_CLOSEST_EDGE
		}

		public void ScrollTo(ObjectsTreeNode elem, FocusOptions options) {
			var flat = root.GetRecursiveEnumerationAllWithoutSelf();
			// The element's index in the flattened enumeration is turned into a row position of
			// index × elemHeight. If the element is not found, no scroll happens but the list is
			// still marked dirty.
			int indx = ObjectsTree.GetIndexIn(elem, flat);

			if (indx >= 0) {
				ScrollToIndex(indx, options);
			}

			SetDirty();
		}

		public void ScrollToIndex(int indx, FocusOptions options) {
			StartCoroutine(ShowElementCrt(indx, options));
		}

		IEnumerator ShowElementCrt(int indx, FocusOptions options) {
			// delay needed because folders can open after removal of old element, and it will break the scroll if wait by one frame
			// because the open operation is before the removal in the update cycle
			yield return null; 
			
			float height = scrollMiddle.viewport.rect.height;
			var elemPosStart = indx * elemHeight;
			var elemPosEnd = elemPosStart + elemHeight;

			switch (options) {
			case FocusOptions.CENTER_ON_ELEMENT:
				// For index 20, row height 40 and a viewport of 300, the row starts at 800, giving
				// an offset of 650, clamped at 0.
				SetTopOffsetNow(Mathf.Max(elemPosStart - height * .5f, 0));
				break;
			case FocusOptions.ELEMENT_TO_THE_TOP:
				// Leaves one row visible above the element.
				SetTopOffsetNow(elemPosStart - elemHeight);
				break;
			case FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE:
				var top = UIHelper.TopOffset(scrollMiddle);
				var bottom = top + height;
				if (elemPosStart < top) {
					SetTopOffsetNow(elemPosStart - elemHeight);
				} else if (elemPosEnd > bottom) {
					// Places the element's bottom one row above the viewport bottom. For a start
					// of 800, height 300 and row 40, the offset is 580, and the element spans
					// 220..260 of the 300 px viewport.
					SetTopOffsetNow(elemPosStart - height + elemHeight * 2);
				}
				break;
			default:
				UnityEngine.Debug.LogError("unknown case: "+options);
				break;
			}
			
			SetDirty();
		}

		void SetTopOffsetNow(float offset) {
			// Every scroll gets the same offset so the checkbox and main columns stay aligned.
			allScrolls.ForEach(s => UIHelper.SetTopOffset(s, s.transform as RectTransform, offset));
		}
	}
	
	public class TestSelection{
	}
}
