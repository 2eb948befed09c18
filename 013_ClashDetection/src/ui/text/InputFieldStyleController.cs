/*
 * Style controllers for text inputs that swap in a focused style while the field has keyboard
 * focus. The field's focus and unfocus callbacks force a style refresh, and the normal and hover
 * states use the focused style instead whenever the field is focused. The input field variant
 * takes its field from the same object and also pushes the label color into the field's default
 * text color.
 */
using UnityEngine;

namespace ui.text
{
	public class FocusedStyleController : ui.common.StyleController
	{
		#region [In Inspector protected]
		[SerializeField] protected TextControl inputField = null;

		[SerializeField] private StyleSet focusedStyle = default(StyleSet);
		#endregion

		#region [Private/Protected Methods]
		/// <summary>
		/// Subscribes only when a field is assigned. Without a field, the focused style is never
		/// used.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			if (inputField != null)
			{
				inputField.focusCallback += e => RefreshStyle();
				inputField.unFocusCallback += e => RefreshStyle();
			}
		}

		/// <summary>
		/// When focused, the focused style replaces the normal one. After that, the texture, font
		/// and title from styleData are applied, each only when it is set, or the texture when a
		/// texture update is forced.
		/// </summary>
		protected override void SetNormalStyle()
		{
			if (inputField == null || !inputField.Focused)
			{
				base.SetNormalStyle();
			}
			else
			{
				SetStyle(focusedStyle);
				if (styleData.texture != null || styleData.forceUpdateTexture)
					SetTexture(styleData.texture);
				if (styleData.font != null)
					SetFont(styleData.font, styleData.fontsize);
				if (!string.IsNullOrEmpty(styleData.title))
					SetTitle(styleData.title);
			}
		}

		/// <summary>
		/// Hover uses the same focused style as the normal state, so a focused field does not
		/// change its look under the mouse.
		/// </summary>
		protected override void SetHoverStyle()
		{
			if (inputField == null || !inputField.Focused)
			{
				base.SetHoverStyle();
			}
			else
			{
				SetStyle(focusedStyle);
				if (styleData.texture != null || styleData.forceUpdateTexture)
					SetTexture(styleData.texture);
				if (styleData.font != null)
					SetFont(styleData.font, styleData.fontsize);
				if (!string.IsNullOrEmpty(styleData.title))
					SetTitle(styleData.title);
			}
		}

		/// <summary>
		/// Runs the base validation only in play mode and only when a field is present.
		/// </summary>
		protected override void OnValidate()
		{
			if (!Application.isPlaying) return;
			if (inputField == null) return;
			base.OnValidate();
		}
		#endregion
	}

	[RequireComponent(typeof(TextControl))]
	public sealed class InputFieldStyleController : FocusedStyleController
	{
		#region [Private/Protected Methods]

		/// <summary>
		/// The field must be fetched before base.Initialize, so that the base class finds it and
		/// subscribes to its focus callbacks.
		/// </summary>
		protected override void Initialize()
		{
			inputField = GetComponent<TextControl>();
			base.Initialize();
		}

		/// <summary>
		/// Also sets the field's default text color, so the typed text follows the label color of
		/// the current style.
		/// </summary>
		protected override void SetColor(Color labelColor, Color backgroundColor)
		{
			if (inputField != null)
				inputField.DefaultTextColor = labelColor;
			base.SetColor(labelColor, backgroundColor);
		}
		#endregion
	}
}
