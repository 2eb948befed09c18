/*
 * Colours the Graphic on the same object with the normal background colour of the selected entry
 * in colorSchemes, at Start and on each inspector change.
 */
using ui;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Graphic))]
    public sealed class GraphicSchemeController : SchemeControllerBase
    {
        private Graphic holder;

        private void Initialize()
        {
            if (holder == null)
            {
                holder = GetComponent<Graphic>();
            }
        }

        private void Awake()
        {
            Initialize();
        }

        private void Start()
        {
            UpdateScheme();
        }

        void OnValidate()
        {
            // Initialize is repeated here because in the editor OnValidate can run without Awake
            // having run.
            Initialize();
            UpdateScheme();
        }

        void UpdateScheme()
        {
            if (holder == null)
            {
                return;
            }

            ColorSchemeData csd;
            // If the scheme has no entry, the graphic keeps its current colour.
            if (colorSchemes.TryGetValue(colorScheme, out csd))
            {
                holder.color = csd.background.normalColor;
            }
        }
    }
}
