/*
 * Maps the inherited integer State to a colour from a serialized list and applies it to the
 * Graphic on the same object, also refreshing on inspector edits.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Graphic))]
    public sealed class ColorMultistate5 : MultiState5
    {
        [SerializeField]
        List<Color> colors;
        Graphic graphic;

        protected override void Awake()
        {
            base.Awake();
            graphic = GetComponent<Graphic>();
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            if (graphic == null)
            {
                graphic = GetComponent<Graphic>();
            }

            RefreshView();
        }

        protected override void RefreshView()
        {
            if (graphic == null)
            {
                return;
            }

            // A state outside the list, for example 3 with only three colours, leaves the current
            // colour unchanged.
            if (State >= 0 && State < colors.Count)
            {
                graphic.color = colors[State];
            }
        }
    }
}
