/*
 * Abstract base for add-ons placed inside a Dropdown. Init stores the dropdown and its shared
 * presenter list, and subclasses react to opening, closing and presenter changes. A subclass calls
 * FireRefreshSizeRequest to raise OnRefreshContentSizeRequested, so listeners can recompute the
 * content size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AppProfiler
{
	public abstract class DropdownComponent : MonoBehaviour
	{
		protected List<IDropdownElement> presenters;
		protected Dropdown dropdown;
		public abstract float height { get; }

		public event Action OnRefreshContentSizeRequested;

		public virtual bool IsActive => true;

		public virtual void Init(Dropdown dropdown, List<IDropdownElement> presenters)
		{
			this.dropdown = dropdown;
			this.presenters = presenters;
		}

		public virtual void PresentersChangedHandler() {}
		public abstract void OnOpen();
		public abstract void OnClose();

		protected void FireRefreshSizeRequest()
		{
			OnRefreshContentSizeRequested?.Invoke();
		}
	}
}
