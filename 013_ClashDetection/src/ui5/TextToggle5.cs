/*
 * Shows the on or off string in a Text according to the toggle state, in edit mode as well.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[ExecuteInEditMode]
	public class TextToggle5 : Toggle5
	{
		[SerializeField] private Text elem;
		
		[SerializeField] private string off;
		[SerializeField] private string on;

		protected override void Awake()
		{
			base.Awake();
			
			if (elem == null)
				elem = GetComponent<Text>();
		}

		protected override void RefreshView()
		{
			// Looked up again here because RefreshView can run from OnValidate before Awake.
			if (elem == null)
				elem = GetComponent<Text>();

			if (elem == null)
				return;

			elem.text = _state ? on : off;
		}
	}
}
