/*
 * Shows a texture in a UI Image as its override sprite and destroys the previous texture when a
 * new one arrives or when the loading state is shown. An optional indicator animation plays while
 * loading and stops as soon as a texture is delivered.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

/// <summary>
/// This thing shows image from texture, destroy it and replace by the new one during new comes
/// </summary>
public class CdeDocumentPreviewFromTexture : MonoBehaviour, IUIDocumentPreview
{
	[SerializeField]
	private Image img = default;

	[SerializeField]
	private ui5.RawImageAnimation indicator = default;

	/// <summary>
	/// Destroys the texture behind the current override sprite, so this component takes ownership
	/// of every texture handed to RefreshTexture.
	/// </summary>
	private void ClearPrevoiusTexture()
	{
		Texture2D texture = null;
		if(img.overrideSprite != null)
		{
			texture = img.overrideSprite.texture;
			img.overrideSprite = null;
		}
		if (texture != null)
		{
			TextureHelper.DestroyTexture(texture);
		}
	}
	public void RefreshTexture(Texture2D texture)
	{
		Texture2D prevTexture = null;
		if(img.overrideSprite != null)
			prevTexture = img.overrideSprite.texture;
		
		if(indicator!=null)
			indicator.Stop();
		
		// Passing the texture already shown returns before clearing, so the displayed texture is
		// not destroyed.
		if(prevTexture == texture)
		{
			Debug.LogError("SAME TEXTURE. RETURN");
			return;
		}
		ClearPrevoiusTexture();
		if( texture != null )
			img.overrideSprite = TextureHelper.CreateSprite(texture);
	}

	public void ClearTextureAndShowLoadingState() {
		ClearPrevoiusTexture();
		if (indicator != null)
			indicator.Play();
	}
}
