/*
 * Base class for radio groups: it holds the models and the selected item and batches repaints. A
 * selection change and other requests only set a flag, and Update performs at most one Repaint per
 * frame while Holder is visible. Items joined through Initialize send their actions to
 * OnActionHandler, which raises OnItemWasClicked.
 */
namespace ui5 {
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.EventSystems;

	[RequireComponent(typeof(RectTransform))]
	public abstract class RadioGroupBase5<DataType>: UIBehaviour {
		protected IEqualityComparer<DataType> equalityComparer;
		protected IReadOnlyList<DataType> models;

		protected RadioGroupBase5() {
			equalityComparer = EqualityComparer<DataType>.Default;
		}

		public DataType SelectedItem {
			get { return _selectedItem; }
			set {
				// Uses the default equality comparer, so setting the current value again raises no
				// event and requests no repaint.
				if (equalityComparer.Equals(_selectedItem, value)) return;

				_selectedItem = value;
				FireOnSelectedItemWasChanged();
				FireRepaintRequest();
			}
		}

		private DataType _selectedItem;

		public event Action OnSelectedItemWasChanged;

		protected void FireOnSelectedItemWasChanged() {
			OnSelectedItemWasChanged?.Invoke();
		}

		public event Action<DataType> OnItemWasClicked;

		protected void FireOnOnItemWasClicked(DataType model) {
			OnItemWasClicked?.Invoke(model);
		}


		public RectTransform Holder { get; private set; }

		protected override void Awake() {
			Holder = GetComponent<RectTransform>();
		}

		protected override void Start() {
			FireRepaintRequest();
		}


		protected bool doesNeedRepaint;
		private bool doesNeedRepaintNextFrame;

		private void Update() {
			// While the holder is hidden nothing runs, and repaint requests stay pending until it
			// becomes visible.
			if (!UIHelper.IsVisible(Holder)) return;

			UpdateImpl();
		}

		protected virtual void UpdateImpl() {
			if (doesNeedRepaint || doesNeedRepaintNextFrame) {
				// The next-frame flag is cleared before Repaint and doesNeedRepaint after it. A
				// next-frame request raised during Repaint, as RefreshLayout does, therefore
				// survives to the following frame.
				doesNeedRepaintNextFrame = false;
				Repaint();
				doesNeedRepaint = false;
			}
		}

		protected virtual void OnActionHandler(DataType model) {
			FireOnOnItemWasClicked(model);
		}

		protected abstract void Repaint();



		protected virtual void Initialize(BaseRadioGroupItem5<DataType> itemController) {
			if (itemController == null) return;

			// Release comes first so the item is reset and has no earlier OnAction subscribers
			// before this group subscribes.
			itemController.Release();
			itemController.OnAction += OnActionHandler;
		}

		public void FireRepaintRequest() {
			doesNeedRepaint = true;
		}

		public void FireRepaintRequestNextFrame() {
			doesNeedRepaintNextFrame = true;
		}


	}
}
