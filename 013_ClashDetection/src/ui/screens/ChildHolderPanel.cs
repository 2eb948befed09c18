/*
 * Base for panels that host one child at a time. Assigning Child reparents it under childHolder
 * and listens for its Closed event, and the panel's visibility follows whether a child is set.
 * Subclasses react to being shown or hidden through VisibilityChanged, and a project change clears
 * the child.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

namespace ui.screens
{
	public abstract class ChildHolderPanel : MonoBehaviour
	{
		[SerializeField] iGUIElement childHolder;

		bool _visible;

		protected abstract void VisibilityChanged();

		public iGUIElement Holder { get; private set; }

		protected virtual void Start()
		{
			LoadedProject.OnProjectWasChanged += delegate(ralveto.Project from, ralveto.Project to)
			{
				Child = null;
			};
		}

		public bool Visible
		{
			get { return _visible; }
			set
			{
				if(_visible != value)
				{
					_visible = value;
					Holder.setEnabled(value);
					VisibilityChanged();
				}
			}
		}

		Transform parentBackup;
		IPanelChild _child;

		public IPanelChild Child
		{
			get { return _child; }
			set
			{
				// The disposer runs on every exit, including the early return, so Visible always
				// ends up true exactly when a child is set.
				using(new ActionDisposer(() =>
				{
					Visible = _child != null;
				}))
				{
					if(_child == value)
						return;

					if(_child != null)
					{
						_child.Closed -= CloseChild;
						_child.Parent = parentBackup;
						_child.Hide();
					}

					var previousChild = _child;
					_child = value;

					if(_child != null) // если установлен новый ребенок
					{
						// Remembered so the child can be moved back under its own parent when it
						// is replaced.
						parentBackup = _child.Parent;
						_child.Parent = childHolder.transform;
						_child.Closed += CloseChild;
						Holder.refreshRect();
						_child.Visible = true;

						if(Visible)
							_child.Open();
					}

					if(ChildChanged != null)
						ChildChanged(previousChild, _child);
				}
			}
		}

		public event Action<IPanelChild, IPanelChild> ChildChanged;

		void Awake()
		{
			Holder = GetComponent<iGUIElement>();
		}

		void CloseChild()
		{
			Child = null;
		}

		protected virtual void ToggleState(bool minimized)
		{
			if(Child == null)
				return;

			if(minimized)
				Child.Minimize();
			else
				Child.Open();
		}
	}
}
