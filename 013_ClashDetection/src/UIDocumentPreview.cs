using aux;
using UnityEngine;
using UnityEngine.UI;

public class UIDocumentPreview : MonoBehaviour
{
	[SerializeField] private Image img;
	[SerializeField] private ui5.RawImageAnimation indicator;
	private int loadId;

    /// <summary>
    /// Clears the current image, then loads a new one in the background; the indicator plays until
    /// the callback.
    /// </summary>
    public void Refresh(ralveto.Project.Document document)
    {
        Clear();

        //turn on indicator if we have it
        if (indicator != null)
            indicator.Play();

        //load the image -> call back; a late answer of an older load only gives its texture back
        int id = loadId;
        ProjectHelper.CreateImage(document.Body, true, t => { if (id == loadId) OnTextureLoaded(t); else t?.UnUse(); });
    }

	public void Clear()
	{
		loadId++;
		if (indicator != null)
			indicator.Stop();
		Unload();
	}

    void OnTextureLoaded(Texture t)
    {
        // Unloads again in case an earlier load already set a sprite.
        Unload();

        //turn off indicator
        if (indicator != null)
            indicator.Stop();

        //activate image
        var t2d = t as Texture2D;
        if (t2d != null)
        {
            img.overrideSprite = TextureHelper.CreateSprite(t2d);
        }
    }

    void Unload()
    {
        // Releases the texture's usage before dropping the sprite.
        if (img.overrideSprite != null)
        {
            img.overrideSprite.texture.UnUse();
            img.overrideSprite = null;
        }
    }
}
