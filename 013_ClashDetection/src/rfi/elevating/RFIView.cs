/*
 * IGUI view for one RFI row. It sizes the row from precomputed heights and shows the number, or a
 * draft label, with the subject. It maps selection and passivity onto a toggle button. It also
 * estimates heights so presenters can lay rows out before binding.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

namespace rfi.elevating {

    public sealed class RFIView : ui6.BaseViewIGUI {
        [SerializeField] private ToggleButton area;
        [SerializeField] private Element idElement;
        [SerializeField] private Element infoElement;

        public void Repaint(long id, string number, string description, float descriptionHight, float totalHeight, bool isSelected, bool isPassive) {
            // The rect is refreshed only when the description height or the total height actually
            // changes. Approximately tolerates float noise.
            bool isRectChanged = !Mathf.Approximately(infoElement.rect.height, descriptionHight);

            infoElement.positionAndSize.height = descriptionHight; //actual height

            isRectChanged |= !Mathf.Approximately(thisContainer.rect.height, totalHeight);
            thisContainer.positionAndSize.height = totalHeight; // actual height;

            if (isRectChanged) {
                thisContainer.refreshRect();
            }

            // An RFI without a number is shown as a draft. Otherwise the number gets a # prefix.
            idElement.Title = string.IsNullOrEmpty(number) ?
                aux.UserText.GetLocalizedString("Draft RFI") :
                "#" + number;

            infoElement.Title = description;
            area.CurrentState = isSelected ? ToggleButton.State.Pressed : ToggleButton.State.Normal;
            area.Passive = isPassive;
            // The id is zero-padded to eight digits, so 42 becomes "00000042.rfi".
            thisContainer.name = string.Format("{0:00000000}.rfi", id);
        }

        public event Action OnClicked {
            add { area.clickCallback += value; }
            remove { area.clickCallback -= value; }
        }

        /// <summary>
        /// One shared content object is reused by every call and instance. Each estimate overwrites
        /// its text before measuring.
        /// </summary>
        private static GUIContent contentCache = new GUIContent();

        public float EstimateDescriptionHeight(string description) {
            contentCache.text = description;
            float descriptionWidth = infoElement.rect.width;
            // The height is measured with the info element's style at its current width, so the
            // estimate follows that width.
            return infoElement.Style.CalcHeight(contentCache, descriptionWidth);
        }

        public float EstimateTotalHeight(float descriptionHight) {
            const float titleAreaHeigth = 33f;
            const float titlePaddingBottom = 8f;
            const float separatorHight = 1f;
            // Fixed parts add 42 to the description. A 40-unit description gives 33 + 40 + 8 + 1 =
            // 82.
            return titleAreaHeigth + descriptionHight + titlePaddingBottom + separatorHight;
        }
    }
}
