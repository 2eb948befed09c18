/*
 * Splits a toolbar row's width between a text label and a dropdown, giving the dropdown at least
 * 150.
 */
using UnityEngine;
using ui6.styles;

namespace SelInspector
{
    public class ToolbarPresetDropdown : MonoBehaviour
    {
        [SerializeField] private UnityEngine.UI.Text text;
        [SerializeField] private RectTransform textRT;
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform mainRT;

        private const float minDropdownWidth = 150;
        private WidthChangeObserver widthObserver;

        private void Awake()
        {
            widthObserver = new WidthChangeObserver(mainRT);
            widthObserver.OnChanged += WidthObserver_OnChanged;
        }

        private void Update()
        {
            // Only a change of mainRT's width triggers Refresh from here; a change of the text
            // alone does not.
            widthObserver.Tick();
        }

        private void WidthObserver_OnChanged()
        {
            Refresh();
        }

        public void Refresh()
        {
            // The label gets its preferred width plus 8, and the dropdown gets the rest unless
            // that is under 150. Example: a 400 row with 100 of text gives a label of 108 and a
            // dropdown of 292. A 200 row gives a dropdown of 150 and a label of 50.
            var textWidth = UnityEngine.UI.LayoutUtility.GetPreferredWidth(textRT);
            textWidth += 8;
            var totalWidth = mainRT.rect.width;
            if (totalWidth < textWidth + minDropdownWidth)
            {
                dropdownRT.sizeDelta = new Vector2(minDropdownWidth, dropdownRT.rect.height);
                textRT.sizeDelta = new Vector2(totalWidth - minDropdownWidth, textRT.rect.height);
            }
            else
            {
                textRT.sizeDelta = new Vector2(textWidth, textRT.rect.height);
                dropdownRT.sizeDelta = new Vector2(totalWidth - textWidth, dropdownRT.rect.height);
            }
        }
    }
}
