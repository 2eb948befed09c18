/*
 * Defines two panel views that render an edit item onto a shared MarkerInfoGuiElements: one for a
 * single issue and one for a multi-issue edit. The base stores the elements on Init and registers
 * them with a named consumers queue so that input is forwarded to them. It also gives both views
 * the same close-and-clear behaviour. The multiple view relays its item's applied event and drops
 * that subscription whenever the item is replaced or cleared. The single view closes open edit
 * panels only when the shown issue or clash changes.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;

using input2;

namespace info
{
	[RequireComponent(typeof(iGUIElement))]
	public abstract class iGUIMarkerInfoBase : MonoBehaviour, IControllableInfo, IToggleConsumer, IConsumer
	{
		[SerializeField] private iGUIElement container;

		protected MarkerInfoGuiElements ge;
		private input2.tools.ConsumersQueueAll queue;

		//----------------------------------------------------------------

		public virtual void Init(MarkerInfoGuiElements ge)
		{
			this.ge = ge;
			// Init must come before any other call, because every method uses ge and the consumer
			// methods use the queue built here.
			InitHotkeys();
		}

		public virtual void ForceCloseAnyEditPanel()
		{
			ge.CloseEditInfo();
		}

		public virtual void Clear()
		{
			ForceCloseAnyEditPanel();
			ge.ClearPresenters();
		}

		//----------------------------------------------------------------

		public abstract void RefreshFieldsAccessibility();
		public abstract bool IsActive { get; }

		//----------------------------------------------------------------

		private void InitHotkeys()
		{
			queue = new input2.tools.ConsumersQueueAll("Issues Info", true);
			queue.Register(ge);
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			queue.Consume(inputData);
		}

		void IConsumer.Fill(Input2Log log)
		{
			queue.Fill(log);
		}
	}

	public class iGUIMarkerInfoMultiple : iGUIMarkerInfoBase
	{
		private IMultiEditItem multiEditItem;

		public event System.Action OnApplied;

		public void Refresh(IMultiEditItem multiEditItem)
		{
			// Unsubscribing from the old item before replacing it stops that item from still
			// raising OnApplied.
			if (this.multiEditItem != null)
			{
				Unsubscribe();
			}

			this.multiEditItem = multiEditItem;

			if (multiEditItem == null)
			{
				Clear();
				return;
			}

			// Presenters are cleared before the new item renders into ge, so no fields from the
			// previous item remain.
			ge.ClearPresenters();
			Subscribe();
			multiEditItem.View(ge);
		}

		public void Apply()
		{
			if (multiEditItem != null)
			{
				// Nothing happens when no item is set. OnApplied is raised only through the item's
				// own event, never directly here.
				multiEditItem.TryApply();
			}
		}

		private void Subscribe()
		{
			multiEditItem.OnApplied += DispatchMultiEditApplied;
		}

		private void Unsubscribe()
		{
			multiEditItem.OnApplied -= DispatchMultiEditApplied;
		}

		private void DispatchMultiEditApplied()
		{
			OnApplied?.Invoke();
		}

		//----------------------------------------------------------------

		public override void Clear()
		{
			base.Clear();
			if (multiEditItem != null)
			{
				Unsubscribe();
				multiEditItem = null;
			}
		}

		public override void RefreshFieldsAccessibility()
		{
			if (multiEditItem != null)
			{
				multiEditItem.RefreshFieldsAccessibility();
			}
		}

		/// <summary>
		/// IsActive is true only while an item is set; Refresh(null) and Clear both reset it.
		/// </summary>
		public override bool IsActive => multiEditItem != null;
	}

	public class iGUIMarkerInfoSingle : iGUIMarkerInfoBase
	{
		public ISingleEditItem currentItem { get; private set; }

		public void Refresh(ISingleEditItem infoItem)
		{
			if (infoItem == null)
			{
				Clear();
				return;
			}

			// Refreshing the same issue and clash again keeps any open edit panel, while a
			// different Id or clash closes it. Nullable.Equals treats two null clash ids as equal.
			if (currentItem == null || infoItem == null ||     //  is first time looking
				currentItem.Id != infoItem.Id ||                       //  another issue or another clash
				!System.Nullable.Equals(currentItem.clashId, infoItem.clashId))
			{
				ForceCloseAnyEditPanel();
			}

			currentItem = infoItem;

			// Presenters are rebuilt on every call, even when the item is unchanged.
			ge.ClearPresenters();
			infoItem.View(ge);
		}

		//----------------------------------------------------------------

		public override void Clear()
		{
			base.Clear();
			currentItem = null;
		}

		public override void RefreshFieldsAccessibility()
		{
			if (currentItem != null)
			{
				currentItem.RefreshFieldsAccessibility();
			}
		}

		public override bool IsActive => currentItem != null;
	}
}
