/*
 * Highlights a capture preview by enabling its iGUIImage and restores it by disabling the image,
 * falling back to the base IHighlighter state when no image is attached.
 */
using iGUI;
using UnityEngine;

using ui.common;

namespace ui.moview.capture
{
    [RequireComponent(typeof(iGUIImage))]
	public class PreviewHighlighter : IHighlighter
	{
		private iGUIImage image;

		void Awake()
		{
			image = GetComponent< iGUIImage >();
		}

		
		/// <summary>
		/// While an image exists, its enabled flag is the highlight state itself, so no separate
		/// field is kept.
		/// </summary>
		public override bool Hightlighted
		{
			get
			{
				return image != null
						? image.enabled
						: base.Hightlighted;
			}
			protected set 
			{ 
				if (Hightlighted == value)
				{
					return;
				}

				if (image != null)
				{
					image.setEnabled(value);
				}
				else
				{
					base.Hightlighted = value;
				}
			}
		}

		public override void HighLight ()
		{
			if(Hightlighted)
			{
				return;
			}
			Hightlighted = true;
		}

		public override void Restore ()
		{
			Hightlighted = false;
		}
	}
}
