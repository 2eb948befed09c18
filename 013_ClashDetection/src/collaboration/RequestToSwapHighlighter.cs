/*
 * Highlights by tinting the panel on the same object, and optionally a second image, with
 * hightlightColor. The previous colors are saved so that Restore can put them back.
 */
using ui.common;
using UnityEngine;

namespace collaboration
{
    [RequireComponent(typeof(iGUI.iGUIPanel))]
    public class RequestToSwapHighlighter : IHighlighter
    {
        iGUI.iGUIPanel target;
        public iGUI.iGUIImage target2;

        public Color hightlightColor = Color.red;
        Color backup;
        Color backup2;

        void Awake()
        {
            target = GetComponent<iGUI.iGUIPanel>();
        }

        public override void HighLight()
        {
            // Skipping when already highlighted stops the backups from being overwritten with the
            // highlight color.
            if (Hightlighted) return;
            backup = target.backgroundColor;
            target.backgroundColor = hightlightColor;
            if(target2 != null)
            {
                // target2 is optional; its color is only saved and changed when it is assigned.
                backup2 = target2.backgroundColor;
                target2.backgroundColor = hightlightColor;
            }
            Hightlighted = true;
        }

        public override void Restore()
        {
            target.backgroundColor = backup;
            if (target2 != null)
                target2.backgroundColor = backup2;
            Hightlighted = false;
        }
    }
}
