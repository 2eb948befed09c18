/*
 * Switches a Graphic between an on and an off colour according to the toggle state, in edit mode
 * as well as at runtime.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class ColorToggle5 : Toggle5
    {
        [SerializeField]
        Graphic elem;

        [SerializeField]
        Color off;

        [SerializeField]
        Color on;

        protected override void Awake()
        {
            base.Awake();

            // With no graphic assigned it uses its own and seeds both colours from its current
            // one, so toggling shows no change until they are set.
            if (elem == null)
            {
                elem = GetComponent<Graphic>();
                off = elem.color;
                on = elem.color;
            }
        }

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
