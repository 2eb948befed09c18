/*
 * Shows a document's image, author and creation date. The image arrives through a callback, and
 * the sprite it replaces is released before the new one is set.
 */
using UnityEngine;
using aux;
using UnityEngine.UI;
using static ralveto.Project;

public class DocumentPreview : MonoBehaviour
{
    [SerializeField] UnityEngine.UI.Image img;
    [SerializeField] Text authorField;
    [SerializeField] Text createdField;

    public void ShowPreview(Document document)
    {
        ProjectHelper.CreateImage(document.Body, true, OnTextureLoaded);
        authorField.text = document.author;
        createdField.text = Markers2.GetDateString_ToLocal(document.created, false, true);
    }

    public void ClearPreview()
    {
        Unload(img);
    }

    void OnTextureLoaded(Texture t)
    {
        SetTexture(img, t as Texture2D); 
    }

    /// <summary>
    /// Calls UnUse on the sprite's texture before dropping the sprite, and does nothing if no
    /// sprite is set.
    /// </summary>
    void Unload(UnityEngine.UI.Image img)
    {
        if (img.sprite != null)
        {
            img.sprite.texture.UnUse();
            img.sprite = null;
        }
    }

    /// <summary>
    /// If the loaded texture is null or not a Texture2D, the old image is still released and the
    /// image is left empty.
    /// </summary>
    void SetTexture(UnityEngine.UI.Image img, Texture2D texture)
    {
        Unload(img);

        if (texture != null)
        {
            img.sprite = texture.CreateSprite();
        }
    }
}
