/*
 * Base class for tree rows: it holds the parent, the indent offset, a model shared by all nodes
 * and a one-second animation window.
 */
using System;

namespace V50
{
	public abstract class ObjectsTreeNode
	{
		public static SceneBuilder.ITreeModel model;
		public readonly ObjectsTreeNodeRegular parent;
		public int offset;
		DateTime? animateUntil;

		public ObjectsTreeNode(ObjectsTreeNodeRegular parent)
		{
			this.parent = parent;
		}

		public abstract float? GetPreferredWidth();
		public abstract void Release();
		public abstract void RefreshView();
		public abstract bool IsSelectedInIntervals { get; }
		public abstract void RefreshSelectionBorders(bool previousHasTheBorders);
		public abstract bool HasSelectionBorders();
		/// <summary>
		/// Animate sets the window to one second from now and redraws; once that time has passed,
		/// this returns false and clears the window.
		/// </summary>
		public bool ShouldBeAnimating()
		{
			if (animateUntil.HasValue)
			{
				if (DateTime.Now < animateUntil.Value) return true;

				animateUntil = null;
			}
			return false;
		}
		public void Animate()
		{
			animateUntil = DateTime.Now.AddSeconds(1);
			RefreshView();
		}
	}
}
