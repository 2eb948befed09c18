/*
 * Shows a long list of models in a ScrollRect but builds views only for the rows near the
 * viewport. Setting Models releases every view, scrolls back to the top and requests a repaint.
 * Repaint walks all models to lay out rows of uniform height, spawns or reuses views for rows
 * inside a window padded by heightGap, sets the content height, then releases every view not
 * stamped in the current rendered frame. LateUpdateImpl samples the scroll position every 0.2
 * seconds and requests a repaint when the position moved or when a follow-up pass was scheduled.
 */
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public abstract class BaseDynamicItemCollection5<ItemDataType, ItemViewType> : BaseItemCollection5<ItemDataType, ItemViewType>
        where ItemViewType : BaseItem5<ItemDataType>
	{
		[Header("Scroll")]
		[SerializeField] private ScrollRect scrollView;
		
		/// <summary>
		/// Gap placed above every row, the first included, so the first row starts at y =
		/// spaceBetweenElements.
		/// </summary>
		[SerializeField] private float spaceBetweenElements = 9f;
		
		#region Items
		
		/// <summary>
		/// Starts outside the normalized 0..1 range so the first scroll sample always counts as a
		/// change.
		/// </summary>
		private float lastUpdatePosition = -1f;
		/// <summary>
		/// Holds only the views that currently exist. Views are keyed by model, so equal models
		/// share one view.
		/// </summary>
		private readonly Dictionary<ItemDataType, ItemViewType> model2viewCache = new Dictionary<ItemDataType, ItemViewType>();
		
		/// <summary>
		/// Obsolete entries are gathered here first because removing entries from model2viewCache
		/// while enumerating it would throw.
		/// </summary>
		private readonly ICollection<KeyValuePair<ItemDataType, ItemViewType>> _obsoleteNodesCache = new List<KeyValuePair<ItemDataType, ItemViewType>>();

        [Header("Items builder")]
		[SerializeField] protected ItemViewType itemPrefab;
		
		public IReadOnlyList<ItemDataType> Models
		{
			get => models;
			set
			{
				// Reference comparison: assigning the same list instance again after mutating it
				// does not reset the view.
				if(models == value)
					return;
				
				models = value;
				ResetView();
				FireRepaintRequest();
			}
		}

		protected RectTransform ContentHolder => scrollView.content;
		
		protected RectTransform Viewport => scrollView.viewport;
		
		private float TopOffset
		{
			get => UIHelper.TopOffset(scrollView, Viewport);
            set
			{
				if (Mathf.Approximately(TopOffset, value))
					return;
				
				UIHelper.SetTopOffset(scrollView, Viewport, value);
			}
		}

		public ItemViewType GetView(ItemDataType id)
		{
			if (model2viewCache.TryGetValue(id, out var item))
				return item;

			return default;
		}

		private ItemViewType Spawn(ItemDataType model, Transform container)
		{
			var item = GetView(model);

			// Runs on every exit through the disposer, so both a cached view and a newly built one
			// are reparented to the container; nothing happens when Build returned null.
			void OnExit()
			{
				if (item == null)
					return;
				
				item.transform.SetParent(container, false);
			}

			using (new ActionDisposer(OnExit))
			{			
				if (item != null)
					return item;
				
				item = Build();
				if (item == null)
					return default;

				//Отсюда видно, что мы строим все ячейки в рамках массива моделей.
				item.Model = model;
				
				model2viewCache.Add(model, item);
				InitializeItem(item);

				return item;
			}
		}

		private ItemViewType Build()
		{
			var item = itemPrefab.Spawn();
			// Release stamps the fresh view as not rendered. Only the FireRepaintRequest call in
			// RepaintNode marks it as used in this frame.
			item.Release();
			return item;
		}
		
		#endregion
		
		#region Logic
		
		protected override void Repaint()
		{
			// Order matters: nodes are laid out first, the content size follows, and only then are
			// the views not touched during this pass released.
			float contentHeight = RepaintNodes();
			RefreshLayout(contentHeight);
			
			ReleaseObsoleteNodes();
		}

		private float RepaintNodes()
		{
			float offset = TopOffset;
			float topGap = heightGap;
			// Window example: offset 300 and viewport height 500 give a band from 200 to 900 in
			// content coordinates.
			float bottomGap = Viewport.rect.height + heightGap;

			float top = offset - topGap;
			float bottom = offset + bottomGap;
			
			return RepaintNodes(top, bottom);
		}
		
		private float RepaintNodes(float minY, float maxY)
		{
			float y = 0f;
			// Incremented before each row, so the first model gets sibling index 2. Rows outside
			// the band still consume an index.
			int index = 1;
			if (models != null)
			{
				foreach (var model in models)
					y = RepaintNode(model, y, minY, maxY, ref index);
			}

			heightCache = y;
			return heightCache;
		}

		private float RepaintNode(ItemDataType model, float y, float minY, float maxY, ref int siblingIndex)
		{
			++siblingIndex;
			
			// Example: spacing 9 and prefab height 50 put the first row at 9..59 and the second at
			// 68..118. Every row uses the prefab height, not its own.
			float position = spaceBetweenElements + y;
			float bottom = position + itemPrefab.Height;

			// Overlap test with inclusive edges. Rows outside the band are skipped but still
			// advance y.
			if (bottom >= minY && position <= maxY)
				RepaintNode(model, position, siblingIndex);

			y = bottom;
			return y;
		}
		
		private void RepaintNode(ItemDataType model, float y, int siblingIndex)
		{
			var node = Spawn(model, ContentHolder);
			if (node == null)
				return;
			
			// FireRepaintRequest below also stamps the frame number that ReleaseObsoleteNodes
			// checks.
			node.SiblingIndex.Value = siblingIndex;
			
			var rectTransform = node.RectTransform;
			var position = rectTransform.anchoredPosition;
			position.y = -y;
			rectTransform.anchoredPosition = position;
			
			node.FireRepaintRequest();
		}

		private void RefreshLayout(float contentHeight)
		{
			// When the list has shrunk below the current scroll offset, the offset is pulled back
			// to the end of the content. Another pass is scheduled because this pass used the old
			// window.
			if (contentHeight < TopOffset)
			{
				TopOffset = contentHeight;
				FireRepaintRequestNextFrame();
			}
			
			ContentHolder.sizeDelta = new Vector2(ContentHolder.sizeDelta.x, contentHeight);
		}
		
		private bool doesNeedRepaintNextFrame = false;

		public void FireRepaintRequestNextFrame()
		{
			doesNeedRepaintNextFrame = true;
		}

		protected override void LateUpdateImpl()
		{
			if (WasScrollChanged(Time.deltaTime) != ScrollChangingDirectionEnum.None || doesNeedRepaintNextFrame)
				FireRepaintRequest();

			// Cleared before the base call, so a request raised by later work in this frame
			// survives to the next frame.
			doesNeedRepaintNextFrame = false;
			
			base.LateUpdateImpl();
		}

		#region Scroll
		
		private const float updateInterval = 0.2f;
		private float scrollCurrentTime;
		
		private enum ScrollChangingDirectionEnum
		{
			None,
			Up,
			Down
		}
		
		private ScrollChangingDirectionEnum WasScrollChanged(float delta)
		{
			// Throttles sampling to one check per updateInterval seconds. Between checks it
			// reports no change.
			scrollCurrentTime -= delta;
			
			if (scrollCurrentTime > 0f)
				return ScrollChangingDirectionEnum.None;
			
			scrollCurrentTime = updateInterval;
			
			float position = scrollView.verticalNormalizedPosition;
			float difference = lastUpdatePosition - position;

			if (Mathf.Approximately(difference, 0f))
				return ScrollChangingDirectionEnum.None;

			scrollView.verticalNormalizedPosition = Mathf.Clamp01(position);
			lastUpdatePosition = scrollView.verticalNormalizedPosition;
			
			var direction = scrollView.verticalScrollbar.direction;
			// Down only when the position decreased and the scrollbar runs bottom to top; every
			// other change is Up. The only caller here just tells None apart from a change.
			bool faceToFace = difference < 0f && direction == Scrollbar.Direction.BottomToTop;
			
			return faceToFace == true ? ScrollChangingDirectionEnum.Down : ScrollChangingDirectionEnum.Up;
		}
		
		#endregion
		
        private const float heightGap = 100f;
        private float heightCache;
		
		private void ReleaseNodes()
		{
			foreach (var itemByModel in model2viewCache)
			{
				var item = itemByModel.Value;
				item.Release();
				item.Recycle();
			}
			
			model2viewCache.Clear();
			
			heightCache = 0f;
		}

		private void ReleaseObsoleteNodes()
		{
			foreach (var itemByModel in model2viewCache)
			{
				// A view counts as used only if its repaint request stamped the current rendered
				// frame during this pass.
				if (itemByModel.Value.WasRenderedInFrame < UnityEngine.Time.renderedFrameCount)
					_obsoleteNodesCache.Add(itemByModel);
			}

			if(_obsoleteNodesCache.Count == 0)
				return;
			
			foreach (var item in _obsoleteNodesCache)
			{
				item.Value.Release();
				item.Value.Recycle();
				model2viewCache.Remove(item.Key);
			}
			
			_obsoleteNodesCache.Clear();
		}

		private void ResetView()
		{
			ReleaseNodes();
			TopOffset = 0f;
		}
		
		#endregion
    }
}
