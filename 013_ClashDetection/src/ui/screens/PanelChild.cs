/*
 * Base for content hosted by ChildHolderPanel: visibility maps to enabling the iGUIElement on the
 * same object, and Parent moves that element's transform. Subclasses define Open and Minimize and
 * call FireClosed to make the holder drop them.
 */
using iGUI;
using UnityEngine;
using System;

namespace ui.screens
{
	[RequireComponent(typeof(iGUIElement))]
	public abstract class PanelChild : MonoBehaviour, IPanelChild
	{
		virtual public bool Visible
		{
			get { return Holder.enabled; }
			set
			{
				if(Holder.enabled == value)
					return;

				Holder.setEnabled(value);
			}
		}

		virtual public Transform Parent
		{
			get { return Holder.transform.parent; }
			set { Holder.transform.parent = value; }
		}

		virtual protected void Awake()
		{
			Holder = GetComponent<iGUIElement>();
		}

		virtual public void Hide()
		{
			Visible = false;
		}

		public event Action Closed;
		public void FireClosed()
		{
			if(Closed != null)
				Closed();
		}

		protected iGUIElement Holder { get; private set; }
		public abstract void Minimize();

		public abstract void Open();
	}
}
