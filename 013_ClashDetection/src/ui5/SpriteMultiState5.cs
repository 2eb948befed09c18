/*
 * Shows the sprite from a list that matches the current State of the multi-state base.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(Image))]
	public sealed class SpriteMultiState5 : MultiState5
	{
		[SerializeField] private List<Sprite> sprites;
		
		private Image image;

		#region Monobehaviour
		
		protected override void Awake()
		{
			base.Awake();
			image = GetComponent<Image>();
		}

		protected override void OnValidate() 
		{
			base.OnValidate();
			
			// In the editor OnValidate can run before Awake, so the Image is fetched here too.
			if (image == null)
				image = GetComponent<Image>();

			RefreshView();
		}

		#endregion

		protected override void RefreshView()
		{
			if (image == null)
				return;

			// A State outside the list leaves the current sprite unchanged.
			if (State >= 0 && State < sprites.Count)
				image.sprite = sprites[State];
		}
	}
}
