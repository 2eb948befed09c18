/*
 * Base inspector panel hosted on an Area holder. Awake finds the holder, refreshes on its enable
 * event, routes clicks on close and delete to the OnWantsToBeClosed and OnDelete events, and
 * registers hotkeys for both. Show assigns the model, makes the panel visible only for a non-null
 * model, and hides the delete section for dummy inspectors. Subclasses override Model, Refresh and
 * GetComboboxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using input2;
using iGUI;

namespace markup
{
	public class BaseInspector : MonoBehaviour, IInspector, IToggleConsumer, IConsumer
	{
		[SerializeField]
		protected Element deleteSection;
		[SerializeField]
		protected Element deleteTopBorder;
		[SerializeField]
		protected Element delete;
		[SerializeField]
		protected Element close;

		/// <summary>
		/// Starting with an empty delegate lets the Fire methods invoke the event without a null
		/// check when nothing is subscribed.
		/// </summary>
		public event Action OnWantsToBeClosed = delegate()
		{
			return;
		};

		public event Action OnDelete = delegate()
		{
			return;
		};

		public virtual IInspectorModel Model { get; set; }

		public virtual bool IsVisible
		{
			get { return this.holder.enabled; }
			set { this.holder.setEnabled(value); }
		}

		/// <summary>
		/// Assigned in Awake. IsVisible and Show use it, so they need Awake to have run first.
		/// </summary>
		protected Area holder;
		private List<TriggerData> triggers;

		protected virtual void Awake()
		{
			this.holder = base.GetComponent<Area>();
			this.holder.enableCallback += delegate(iGUIElement e)
			{
				this.Refresh();
			};
			this.close.clickCallback += delegate()
			{
				this.FireOnWantsToBeClosed();
			};
			this.delete.clickCallback += delegate()
			{
				this.FireOnDelete();
			};
			this.InitHotkeys();
		}

		/// <summary>
		/// Refresh is called directly only when the panel was visible and stays visible. A change
		/// from hidden to visible is left to the enable callback, and hiding needs no refresh.
		/// </summary>
		public virtual void Show(IInspectorModel model, bool dummyInspector)
		{
			this.Model = model;
			bool isVisible = this.IsVisible;
			this.IsVisible = (this.Model != null);
			if (isVisible == this.IsVisible && this.IsVisible)
			{
				this.Refresh();
			}
			this.deleteSection.setEnabled(!dummyInspector);
		}

		public void ForceRefresh()
		{
			this.Refresh();
		}

		bool IToggleConsumer.IsActive
		{
			get { return this.IsVisible; }
		}

		/// <summary>
		/// Passes input to Strategy with the trigger list built in InitHotkeys.
		/// </summary>
		void IConsumer.Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, this.triggers);
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add(base.name);
			TriggerData.Fill(log, this.triggers, true);
		}

		private void InitHotkeys()
		{
			this.triggers = new List<TriggerData>();
			// The Delete key triggers the delete element and Escape triggers close, so key presses
			// follow the same paths as clicks.
			this.triggers.Add(TriggerData.Generate((Area)this.delete, new[] { 
				new HotKeyConfig(KeyCode.Delete), 
			}));
			this.triggers.Add(TriggerData.Generate((Area)this.close, new[] { 
				new HotKeyConfig(KeyCode.Escape), 
			}));
		}

		protected virtual void Refresh()
		{
		}

		public virtual List<iGUIElement> GetComboboxes()
		{
			return new List<iGUIElement>();
		}

		/// <summary>
		/// Subclasses call this to make delete passive while one of their controls is unfolded.
		/// </summary>
		protected void ToogleDeletePassive(bool isBlocked)
		{
			this.deleteTopBorder.Passive = isBlocked;
			this.delete.Passive = isBlocked;
		}

		private void FireOnWantsToBeClosed()
		{
			this.OnWantsToBeClosed();
		}

		private void FireOnDelete()
		{
			this.OnDelete();
		}
	}
}
