/*
 * Preview contract: show a texture, or clear it and show a loading state.
 */
using UnityEngine;

public interface IUIDocumentPreview
{
    void RefreshTexture(Texture2D texture);
    void ClearTextureAndShowLoadingState();
}
