/*
 * Lays out scene levels as a virtual list. Each level takes one row of elemHeight, stacked from y
 * = 0, and a view is spawned only for rows that overlap the visible range [minY, maxY]. The
 * returned content height is the largest total seen since the last reset. Assigning a different
 * level list resets that height and asks for a refresh.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using vim;

namespace ui5
{
	public sealed class LevelsPreviewController : ListController
	{
		private float heightCache;
		private IReadOnlyList<SceneBuilder.LevelMem> _orderedLevels;

		protected override float RefreshNodes(float minY, float maxY)
		{
			return RefreshNodesImpl(minY, maxY);
		}

		/// <summary>
		/// For example, with 5 non-null levels and elemHeight 30, y ends at 150. A null or empty
		/// list leaves y at 0 and resets the height to 0.
		/// </summary>
		float RefreshNodesImpl(float minY, float maxY)
		{
			int siblingIndex = 0;

			float y = 0;
			if (OrderedLevels != null)
			{
				for (int i = 0; i < OrderedLevels.Count; i++)
				{
					var level = OrderedLevels[i];
					y = RefreshNode(i, level, y, minY, maxY, ref siblingIndex);
				}
			}

			if (y > 0)
			{
				heightCache = Mathf.Max(y, heightCache);
			}
			else
			{
				ResetHeight();
			}
			return heightCache;
		}

		float RefreshNode(int id, LevelDef level, float y, float minY, float maxY, ref int siblingIndex)
		{
			// Null entries take no space and do not advance the sibling index.
			if (level == null)
			{
				return y;
			}

			float yMin = y;
			float yMax = y + elemHeight;
			// A row at y = 60 with elemHeight 30 spans 60 to 90. It is drawn when minY ≤ 90 and
			// maxY ≥ 60.
			if (yMax >= minY && yMin <= maxY)
			{
				RepaintNode(id, level, y, siblingIndex);
			}
			y += elemHeight;
			// Counts every non-null row, drawn or not, so a row's index does not depend on the
			// scroll position.
			siblingIndex++;
			return y;
		}

		void RepaintNode(int id, LevelDef level, float y, int siblingIndex)
		{
			var elem = Spawn(id, 0) as LevelView;
			if (elem == null) return;

			bool instant = false;
			elem.Refresh(-y, siblingIndex, 0, instant);
			elem.Refresh(id);
			float fadeOffset = level.offsetToBase;
			elem.Repaint(level, fadeOffset);
		}

		public IReadOnlyList<SceneBuilder.LevelMem> OrderedLevels
		{
			get { return _orderedLevels; }
			set
			{
				// The check compares references, so assigning the same list instance again
				// triggers no refresh.
				if (_orderedLevels != value)
				{
					_orderedLevels = value;
					ResetCaches();
					FireRefreshRequest();
				}
			}
		}

		void ResetHeight()
		{
			heightCache = 0;
		}

		protected override void ResetCaches()
		{
			ResetHeight();
		}

		protected override void Start()
		{
			base.Start();
		}

		public override void ResetController()
		{
			base.ResetController();
		}

		/// <summary>
		/// Links only LevelView instances back to this controller; other views are ignored.
		/// </summary>
		override protected void Initialize(NodeView view)
		{
			var elem = view as LevelView;
			if (elem == null) return;

			elem.Controller = this;
		}
	}
}
