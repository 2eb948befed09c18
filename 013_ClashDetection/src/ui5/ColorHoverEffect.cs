/*
 * Tints a set of graphics with one hover colour while the pointer is over this object. When the
 * pointer leaves, it restores each graphic's colour as captured in Awake.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    public class ColorHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        Graphic[] colorizableElements;
        [SerializeField]
        Color hoverColor;

        Dictionary<Graphic, Color> originalColors;

        void Awake()
        {
            originalColors = new Dictionary<Graphic, Color>();
            for (int i = 0; i < colorizableElements.Length; ++i)
            {
                var graphic = colorizableElements[i];
                // Dictionary.Add throws on a repeated key, so each graphic may appear in the array
                // only once.
                originalColors.Add(graphic, graphic.color);
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            for (int i = 0; i < colorizableElements.Length; ++i)
            {
                colorizableElements[i].color = hoverColor;
            }
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            for (int i = 0; i < colorizableElements.Length; ++i)
            {
                var graphics = colorizableElements[i];
                // Restores the colour from Awake, so a colour set by other code while hovering is
                // lost on exit.
                graphics.color = originalColors[graphics];
            }
        }
    }
}
