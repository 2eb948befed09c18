/*
 * Base for a RectTransform-backed list view that batches repaint requests: FireRepaintRequest only
 * sets a flag, and LateUpdate calls the subclass's Repaint at most once per frame, and only while
 * the holder is visible. Start queues the first repaint.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class BaseItemCollection5<DataType, View> : UIBehaviour where View : BaseItem5<DataType>
	{
		protected System.Collections.Generic.IReadOnlyList<DataType>	models;

		public RectTransform	Holder																{ get; private set; }
		public bool				IsVisible															{ get { return UIHelper.IsVisible(Holder);	} }

		private bool			doesNeedRepaint;

		protected abstract void	Repaint();

		public void				FireRepaintRequest()												{ doesNeedRepaint = true; }

#region	UIBehaviour

		protected override void	Awake()																{ Holder = GetComponent<RectTransform>(); }

		protected override void	Start()																{ FireRepaintRequest(); }

		private void			LateUpdate()														{ if(IsVisible) LateUpdateImpl(); }

		/// <summary>
		/// The flag is cleared only after Repaint runs, so a request made while the holder is
		/// hidden stays pending until it is visible again.
		/// </summary>
		protected virtual void	LateUpdateImpl()													{ if(doesNeedRepaint) { Repaint(); doesNeedRepaint = false; } }

#endregion

#region	programmatically API

		/// <summary>
		/// Null items are ignored; any other item has Release called on it.
		/// </summary>
		protected virtual void	InitializeItem(View item)											{ if(item == null) return; item.Release(); }

#endregion
	}
}
