/*
 * Pairs a Button with a Text label and exposes its click event and the label text as pass-through
 * properties. Both fields must be assigned before use.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	#region Cleare NGUI
	
	[Serializable]
	public class TextButton5 : MonoBehaviour
	{
		public Button button;
		public Text label;
		
		public Button.ButtonClickedEvent onClick
		{
			get => button.onClick;
			set => button.onClick = value;
		}
		
		public string text
		{
			get => label.text;
			set => label.text = value;
		}
	}
	#endregion
}
