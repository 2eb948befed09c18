/*
 * Keeps a required ButtonToggle5 in step with the item. Repaint switches the toggle on or off from
 * IsSelected, and each click on the toggle is raised as OnAction with the item's Model. The toggle
 * is looked up in Awake, so Height reads 0 until then.
 */
namespace ui5 {
    using UnityEngine;

    [RequireComponent(typeof(ButtonToggle5))]
    public abstract class BaseRadioGroupItem5<DataType>: BaseItem5<DataType> {
		public readonly EventedProperty<bool> IsSelected = new EventedProperty<bool>();

		public event System.Action<DataType> OnAction;
		public override float Height => holder == null ? (0) : holder.Rect.rect.height;
		protected ButtonToggle5 holder { get; private set; }

		protected override void Awake() {
			base.Awake();
			holder = GetComponent<ButtonToggle5>();
			holder.clickCallback += FireAction;
		}

		protected override void Start() {
			base.Start();
			// Selection changes only start requesting repaints from Start on, so Start also asks
			// for one repaint to show the current value.
			IsSelected.OnChanged += (value) => FireRepaintRequest();
			FireRepaintRequest();
		}

		public override void Release() {
			base.Release();
			// Clearing OnAction drops every subscriber, so RadioGroupBase5.Initialize can call
			// Release and then subscribe without adding a second handler.
			OnAction = null;
		}

		protected override void Repaint() {
			base.Repaint();
			Repaint(IsSelected.Value);
		}

		private void Repaint(bool isSelected) {
			if (isSelected) {
				holder.On();
			} else {
				holder.Off();
			}
		}

		protected virtual void FireAction() {
			OnAction?.Invoke(Model);
		}
	}
}
