/*
 * Separator view. It sets the label's text and visibility and sizes itself through the bottom
 * margin of heightElement, which it sets to minus the rounded height.
 */
using iGUI;
using UnityEngine;
using ui.common;
using ui6;

namespace info
{
    public class DelimeterView : BaseViewIGUI, IDelimiterView, IViewPrefab
    {
        [SerializeField] iGUIPanel heightElement;
        [SerializeField] Element label;

        [SerializeField] float heightWithText; 
        [SerializeField] float heightWithoutText;
        
        public float HeightWithoutText =>  heightWithoutText;
        public float HeightWithText => heightWithText;

        

        void Start()
        {
        }

        public void Refresh(string text, bool labelVisible, float height)
        {
            label.Title = text;
            label.setEnabled(labelVisible);

            SetHeight(height);
        }

        private void SetHeight(float height)
        {
            int h =  Mathf.RoundToInt(height);

            var margins = heightElement.margin;
            
            // A height of 24.6 rounds to 25, so the bottom margin becomes -25. setMargin is called
            // only when that value has changed.
            if (margins.bottom != -h)
            {
                margins.bottom = -h;
                heightElement.setMargin(margins);
            }
        }
    }
}
