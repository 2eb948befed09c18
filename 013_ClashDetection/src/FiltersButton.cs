/*
 * Puts the full or empty texture on the normal background of every listed panel, depending on the
 * flag passed.
 */
using System.Collections.Generic;

using UnityEngine;

using iGUI;
public class FiltersButton : MonoBehaviour
{
    [SerializeField]
    Texture2D
        textureFull;
    [SerializeField]
    Texture2D
        textureEmpty;

    [SerializeField]
    List<iGUIPanel>
        backgrounds;

    public void ShowFullBackground(bool full)
    {
        Texture2D tex = full ? textureFull : textureEmpty;

        backgrounds.ForEach(bg => bg.style.normal.background = tex);
    }
}
