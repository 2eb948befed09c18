/*
 * Button toggle whose Title reads and writes a Text label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public class TextButtonToggle5 : ButtonToggle5, ITextElement5
	{
		[SerializeField] protected Text _text;

		/// <summary>
		/// Falls back to a Text on the same object, then to the first one among the children, and
		/// caches whichever is found.
		/// </summary>
		private Text text
		{
			get
			{
				if (_text == null)
					_text = GetComponent<Text>();
				
				if (_text == null)
					_text = GetComponentInChildren<Text>();

				return _text;
			}
			
			set => _text = value;
		}
		
		#region IText5

		public string Title
		{
			get => text.text;
			
			set
			{
				text.text = value;
			}
		}

		public string GetText() => Title;
		
		#endregion
	}
}
