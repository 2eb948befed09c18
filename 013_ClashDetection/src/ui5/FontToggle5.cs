/*
 * Switches a Text between an on and an off font and size according to the toggle state, in edit
 * mode as well as at runtime.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class FontToggle5 : Toggle5
    {
        [SerializeField]
        Text elem;

        [SerializeField]
        Font off;

        [SerializeField]
        int offSize;

        [SerializeField]
        Font on;

        [SerializeField]
        int onSize;

        protected override void Awake()
        {
            base.Awake();

            // With no Text assigned it uses its own and copies its current font and size into both
            // states, so toggling changes nothing until they are set.
            if (elem == null)
            {
                elem = GetComponent<Text>();
                off = elem.font;
                on = elem.font;

                offSize = onSize = elem.fontSize;
            }
        }

        protected override void RefreshView()
        {
            if (elem == null)
            {
                elem = GetComponent<Text>();
            }

            if (elem == null)
            {
                return;
            }

            elem.font = _state ? on : off;
            elem.fontSize = _state ? onSize : offSize;
        }
    }
}
