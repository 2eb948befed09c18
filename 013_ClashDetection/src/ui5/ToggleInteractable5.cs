/*
 * Adds an interactable flag that spreads to linked toggles. Passive is its inverse.
 */
using UnityEngine;

namespace ui5
{
	public class ToggleInteractable5 : Toggle5
	{
		protected override void OnValidate()
		{
			base.OnValidate();

			foreach (var element in linked)
				element.SetInteractable(IsInteractable);

			RefreshView();
		}
		
		public override bool IsInteractable => _interactable;

        [SerializeField] protected bool _interactable = true;

		public override void SetInteractable(bool interactable)
		{
			// The change check stops the spread, so mutually linked toggles do not recurse
			// forever.
			if (_interactable != interactable)
			{
				_interactable = interactable;
				foreach (var item in linked)
					item.SetInteractable(_interactable);
				
				RefreshView();
			}
		}

		public bool Passive
		{
			get => !_interactable;
			set => SetInteractable(!value);
		}
	}

}
