/*
 * Adds a Title to a radio item. The title is copied into the required TextButtonToggle5 on each
 * repaint and also serves as the item's Name.
 */
namespace ui5 {
	using UnityEngine;

	[RequireComponent(typeof(TextButtonToggle5))]
	public class RadioGroupTextItem5: RadioGroupItem5 {

		protected override string Name => Title;

		public string Title {
			get { return _title; }
			set {
				if (_title == value) return;
				_title = value;
				FireRepaintRequest();
			}
		}

		[SerializeField]
		private string _title;

		private TextButtonToggle5 textHolder;

		protected override void Awake() {
			base.Awake();
			textHolder = holder as TextButtonToggle5;
			// A title left empty in the inspector is taken from the toggle's current text, so the
			// next repaint does not blank it.
			if (string.IsNullOrEmpty(Title)) Title = textHolder.Title;
		}

		protected override void Repaint(ulong model) {
			base.Repaint(model);

			textHolder.Title = Title;
		}
	}
}
