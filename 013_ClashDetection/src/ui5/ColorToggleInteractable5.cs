using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// An interactable toggle that shows its state as the colour of one graphic, as ColorToggle5 does
    /// (written from its callers: the search set picker rows call SetState).
    /// </summary>
    [ExecuteInEditMode]
    public class ColorToggleInteractable5 : ToggleInteractable5
    {
        [SerializeField]
        Graphic elem;

        [SerializeField]
        Color off;

        [SerializeField]
        Color on;

        protected override void RefreshView()
        {
            if (elem == null)
            {
                elem = GetComponent<Graphic>();
            }

            if (elem == null)
            {
                return;
            }

            elem.color = _state ? on : off;
        }
    }
}
