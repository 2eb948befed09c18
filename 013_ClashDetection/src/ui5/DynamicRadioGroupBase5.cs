/*
 * Shows a scrolling radio group that builds item views only for models near the visible part of
 * the scroll view. Setting Models drops all views, scrolls back to the top and flags a repaint and
 * a width recalculation. UpdateImpl checks the scroll position at most every updateInterval
 * seconds and asks for a repaint when it has moved. Repaint walks the models to lay them out and
 * measure the content height, then sizes the holder. It finally recycles every cached view whose
 * WasRenderedInFrame is older than the current frame. model2viewCache is the state shared by
 * Spawn, GetView and both release paths.
 */
namespace ui5 {
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.UI;
	using Mathf = UnityEngine.Mathf;

	public abstract partial class DynamicRadioGroupBase5<DataType, View>: RadioGroupBase5<DataType> where View: BaseRadioGroupItem5<DataType> {

		public event System.Func<DataType, bool> IsNodeFilteredExternalChecher;

		public IReadOnlyList<DataType> Models {
			get { return models; }
			set {
				// Only a different list reference resets the view, so changing the same list in
				// place needs a separate repaint request.
				if (ReferenceEquals(models, value)) return;
				models = value;
				ResetView();
				FireRecalculateWidthRequest();
				FireRepaintRequest();
			}
		}

		private float holderWidth;
		private bool doesNeedRecalculateWidth;

		private void FireRecalculateWidthRequest() {
			doesNeedRecalculateWidth = true;
		}

		private void RecalculateWidth() {
			holderWidth = EstimateWidth(models);
		}
        
		private RectTransform ContentHolder => scrollView.content;

		private RectTransform Viewport => scrollView.viewport;

		[SerializeField]
		private float elemHeight = 30f;
		private enum ScrollChangingDirectionEnum { None, Up, Down }

		[HeaderAttribute("Popup size")]
		[SerializeField]
		private int maxElementsCount = 5;
		[SerializeField]
		private float spaceBetweenElements = 9f;
		[SpaceAttribute]
        [SerializeField]
		private float baseHolderHeight = 63f;
		[SerializeField]
		protected float minHolderWidth = 300f;
		[SerializeField]
		protected float maxHolderWidth = 512f;

		[HeaderAttribute("Scroll")]
		[SerializeField]
		private ScrollRect scrollView;
		[SerializeField]
		protected View itemViewPrefab;

		/// <summary>
		/// With the defaults this is 30 * 5 + 9 * 6 = 204, which is five rows with a gap above,
		/// below and between each pair.
		/// </summary>
		private float MaxViewHeight => elemHeight * maxElementsCount + spaceBetweenElements * (maxElementsCount + 1);


		private float updateInterval = 0.2f;
		private float scrollCurrentTime;
		/// <summary>
		/// Starts at -1, outside the 0..1 normalized range, so the first scroll check always counts
		/// as a change.
		/// </summary>
		private float lastUpdatePosition = -1f;

		private const float heightGap = 100f;
		private Dictionary<DataType, View> model2viewCache = new Dictionary<DataType, View>();
		private readonly ICollection<KeyValuePair<DataType, View>> _obsoleteNodesCache = new List<KeyValuePair<DataType, View>>();

		float TopOffset {
			get { return UIHelper.TopOffset(scrollView, Viewport); }
			set {
				// The scroll view is written only when the offset really differs, which avoids
				// moving it by float noise.
				if (Mathf.Approximately(TopOffset, value)) return;
				UIHelper.SetTopOffset(scrollView, Viewport, value);
			}
		}
		private float heightCache;

		public View GetView(DataType id) {
			View view;
			return model2viewCache.TryGetValue(id, out view) ? view : null;
		}

		/// <summary>
		/// Returns the cached view for the model, or builds, caches and initializes a new one. The
		/// using block ties the reparenting lambda to both return paths, so a cached view and a new
		/// view are both placed into container. A failed build returns null and adds nothing to the
		/// cache.
		/// </summary>
		private View Spawn(DataType model, Transform container) {
			View view = GetView(model);
			using (new aux.ActionDisposer(() => {
				if (view == null) return;
				view.transform.SetParent(container, false);
			})) {
				if (view != null) return view;

				view = Build();
				if (view == null) return null;

				view.Model = model;

				// Dictionary.Add throws on a duplicate key. The GetView check above keeps one view
				// per model.
				model2viewCache.Add(model, view);
				Initialize(view);

				return view;
			}
		}

		private View Build() {
			View view = itemViewPrefab.Spawn();
			// The fresh view is released before it is used. Initialize later releases it again and
			// subscribes to it.
			view.Release();

			return view;
		}

		protected override void Repaint() {
			var contentHeight = RepaintNodes();
			// The width is estimated once per Models change, not on every repaint, because only
			// the Models setter raises the flag.
			if (doesNeedRecalculateWidth) {
				RecalculateWidth();
				doesNeedRecalculateWidth = false;
			}
			RefreshLayout(holderWidth, contentHeight);
			ReleaseObsoleteNodes();
		}

		/// <summary>
		/// Widens the visible window by heightGap on both sides. With offset 0 and the defaults,
		/// minY = -100 and maxY = 0 + 204 + 100 = 304, so rows are drawn a little before they
		/// scroll into view.
		/// </summary>
		private float RepaintNodes() {
			var topOffset = TopOffset;
			var gap = heightGap;
			var maxViewHeight = MaxViewHeight + gap;
			var minY = topOffset - gap;
			var maxY = topOffset + maxViewHeight;
			return RepaintNodes(minY, maxY);
		}

		private float RepaintNodes(float minY, float maxY) {
			var y = 0f;
			// Starts at 1 and is incremented before each use, so the first unfiltered row gets
			// sibling index 2.
			var siblingIndex = 1;
			if (models != null) {
				foreach (DataType model in models) {
					y = RepaintNode(model, y, minY, maxY, ref siblingIndex);
				}
			}

			heightCache = y;
			return heightCache;
		}

		private float RepaintNode(DataType model, float y, float minY, float maxY, ref int siblingIndex) {
			// Filtered models take no space and no sibling index.
			if (IsNodeFilteredExternalChecher?.Invoke(model) ?? false) return y;

			siblingIndex++;
			// Each row is a spacing followed by elemHeight. The second row therefore spans 48 to
			// 78: 9 + 30 + 9 up to 48 + 30.
			y += spaceBetweenElements;
			var top = y;
			var bottom = top + elemHeight;
			y = bottom;
			// Rows outside the window still advance y, so the returned content height counts every
			// unfiltered model, not only the drawn ones.
			if (bottom < minY || top > maxY) return y;

			RepaintNode(model, top, siblingIndex);
			return y;
		}

		protected override void UpdateImpl() {
			var wasScrollChanged = WasScrollChanged(Time.deltaTime);

			// Only whether the scroll changed matters here. The direction itself is not used.
			doesNeedRepaint |= wasScrollChanged != ScrollChangingDirectionEnum.None;

			base.UpdateImpl();
		}

		private ScrollChangingDirectionEnum WasScrollChanged(float delta) {
			scrollCurrentTime -= delta;
			// Throttles the check. Scroll movement between checks is picked up at the next one,
			// after updateInterval.
			if (scrollCurrentTime > 0) return ScrollChangingDirectionEnum.None;

			scrollCurrentTime = updateInterval;

			var doesScrollChanged = scrollView.verticalNormalizedPosition;
			var deltaPosition = lastUpdatePosition - doesScrollChanged;

			if (Mathf.Approximately(deltaPosition, 0f)) {
				return ScrollChangingDirectionEnum.None;
			}

            // Clamping keeps elastic overscroll from storing a position outside 0..1.
            scrollView.verticalNormalizedPosition = Mathf.Clamp01(doesScrollChanged);
			lastUpdatePosition = scrollView.verticalNormalizedPosition;

			var direction = scrollView.verticalScrollbar.direction;

			// Down is reported only for a negative delta on a BottomToTop scrollbar. Every other
			// change, including any other scrollbar direction, reports Up.
			return  deltaPosition < 0 && direction == Scrollbar.Direction.BottomToTop
					? ScrollChangingDirectionEnum.Down
					: ScrollChangingDirectionEnum.Up;
		}

		protected virtual void RefreshLayout(float holderWidth, float contentHeight) {
			// When the content shrinks below the current offset, the offset is pulled back and
			// another repaint is queued for the next frame, so rows for the new window get drawn.
			if (contentHeight < TopOffset) {
				TopOffset = contentHeight;
				FireRepaintRequestNextFrame();
			}

			ContentHolder.sizeDelta = new Vector2(ContentHolder.sizeDelta.x, contentHeight);

			// With the defaults the holder is 63 + 9 + 30 + 9 = 111 at least and 63 + 204 = 267 at
			// most. Empty content gives 111 and content of 500 gives 267.
			var minHeight = baseHolderHeight + spaceBetweenElements + elemHeight + spaceBetweenElements;
			var maxHeight = baseHolderHeight + MaxViewHeight;
			var desiredHeight = Mathf.Max(baseHolderHeight + contentHeight, minHeight);
			desiredHeight = Mathf.Min(desiredHeight, maxHeight);

			var rect = Holder;
			rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, holderWidth);
			rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredHeight);
		}

		private void ReleaseNodes() {
			foreach (KeyValuePair<DataType, View> pair in model2viewCache) {
				var nodeView = pair.Value;
				nodeView.Release();
				nodeView.Recycle<View>(true);
			}
			model2viewCache.Clear();

			heightCache = 0f;
		}

		private void ReleaseObsoleteNodes() {
			foreach (KeyValuePair<DataType, View> pair in model2viewCache) {
				// A view counts as obsolete when it was not rendered during this frame's pass.
				// Obsolete views are gathered first because the dictionary cannot be changed while
				// it is enumerated.
				if (pair.Value.WasRenderedInFrame < Time.renderedFrameCount) _obsoleteNodesCache.Add(pair);
			}
			if (_obsoleteNodesCache.Count == 0) return;

			foreach (KeyValuePair<DataType, View> pair in _obsoleteNodesCache) {
				pair.Value.Release();
				pair.Value.Recycle<View>(true);
				model2viewCache.Remove(pair.Key);
			}
			_obsoleteNodesCache.Clear();
		}

		private void ResetView() {
			ReleaseNodes();
			TopOffset = 0f;
		}
		
		protected virtual float EstimateWidth(IReadOnlyCollection<DataType> models) {
			var width = (transform as RectTransform).rect.width;
			// A maxHolderWidth of 0 turns off the upper limit. The minimum is applied last, so it
			// wins over the maximum. A rect 800 wide gives Min(512, 800) = 512, then Max(300, 512)
			// = 512.
			if (!Mathf.Approximately(maxHolderWidth, 0f)) {
				width = Mathf.Min(maxHolderWidth, width);
			}
			return Mathf.Max(minHolderWidth, width);
		}

	}
}
