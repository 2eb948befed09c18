/*
 * Holds one revision's raw data and state and owns at most one pooled RevisionView for it. The
 * view is spawned the first time Repaint(y, width) runs. After that, changes to Raw or State
 * redraw it through Repaint(). Replacing the view, or calling Release, unhooks the old view's
 * click handlers and returns it to the pool. Single and double clicks on the view come back out as
 * OnWasSelected and OnWasOpened.
 */
using System;
using iGUI;
using UnityEngine;
using amazon.lib;
using ui.common;

namespace ui.screens.revisions
{
    public sealed class RevisionModel
	{
		public class RawData
		{
		    public long Revision;
			public string Author;
			public DateTime Date;
			
			public string Version;
		}
		
		/// <summary>
		/// Redraws only when a different object is assigned. In the constructor no view exists yet,
		/// so the Repaint call there does nothing.
		/// </summary>
		public RawData Raw
		{
			get { return _raw; }
		    private set
		    {
		        if (_raw == value) return;

		        _raw = value;
                Repaint();
		    }
		}
		private RawData _raw;

		public long Revision
		{
			get { return Raw.Revision; }
		}
		
		public string Author
		{
			get { return Raw.Author; }
		}
		
		public DateTime Date
		{
			get { return Raw.Date; }
		}
		
		public string Version
		{
			get { return Raw.Version; }
		}

		/// <summary>
		/// Setting the same state again is ignored, so no redraw happens.
		/// </summary>
		public RevisionModelStateEnum State
		{
			get { return _state; }
			set
			{
				if (_state == value) return;

				_state = value;
                Repaint();
			}
		}
	    
        private RevisionModelStateEnum _state;

        public int Order { get; set; }

        private readonly iGUIElement holder;
        private readonly RevisionView viewPrefab;

        public RevisionModel(RawData raw, iGUIElement parent, RevisionView prefab)
        {
            holder = parent;
            viewPrefab = prefab;

            Raw = raw;
        }

        /// <summary>
        /// Spawns the view on first use and also places it; later calls move and resize the
        /// existing view.
        /// </summary>
        public void Repaint(float y, float width)
        {
            if (View == null)
                View = Spawn();

            View.Refresh(Revision, State, Author, Date, y, width, Order);
        }

        /// <summary>
        /// Redraws content only; with no view yet it does nothing, so no view is created here.
        /// </summary>
        public void Repaint()
        {
            if (View == null)
                return;

		    View.Refresh(Revision, State, Author, Date);
		}

        public void Release()
        {
            View = null;
        }

        private void Select()
        {
            if (OnWasSelected != null)
                OnWasSelected(this);
        }
        public event Action<RevisionModel> OnWasSelected;

        private void Open()
        {
            if (OnWasOpened != null)
                OnWasOpened();
        }
        public event Action OnWasOpened;

        private RevisionView _view;
        /// <summary>
        /// On replacement the old view is detached from its parent, stripped of this model's
        /// handlers and recycled.
        /// </summary>
        public RevisionView View
        {
            get { return _view; }
            private set
            {
                if (_view == value)
                    return;

                if (_view != null)
                {
                    _view.transform.parent = null;

                    _view.OnSingleClick -= Select;
                    _view.OnDoubleClick -= Open;

                    ObjectPoolExtensions.Recycle(_view, true);
                }
                

                _view = value;
            }
        }

        /// <summary>
        /// Reset clears any click handlers left on a reused pooled view before this model adds its
        /// own. With Order 2, Revision 14 and author "a", the object is named "2#14.a".
        /// </summary>
        private RevisionView Spawn()
        {
            RevisionView v = ObjectPoolExtensions.Spawn(viewPrefab, holder.transform);
            v.Reset();
            v.name = string.Format("{0}#{1}.{2}", Order, Revision, Author);
            v.OnSingleClick += Select;
            v.OnDoubleClick += Open;

            return v;
        }
    }
}
