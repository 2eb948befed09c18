/*
 * Collapsible information panel. The arrow button toggles the open state, which swaps the
 * collapsed and expanded texts and sets the layout element's preferred height. When closed, the
 * height is minSize. When open, it is the measured height of the expanded text plus a fixed
 * offset. The width is polled every frame, so the open height is recomputed whenever the panel's
 * width changes.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace SSet
{
    public class ShareModInfoLayer : MonoBehaviour
    {
        [SerializeField] private LayoutElement myElement;
        [SerializeField] private MultiStateButton6 arrowStyles;
        [SerializeField] private float minSize;
        [SerializeField] private Text textCollapsed;
        [SerializeField] private Text textExpanded;
        /// <summary>
        /// Extra height added to the measured text height when the panel is open.
        /// </summary>
        private const float textOffset = 17f;

        private WidthChangeObserver widthObserver;
        /// <summary>
        /// Starts false, so the panel reports minSize until SetIsOpen(true) or an arrow click.
        /// </summary>
        private bool IsOpen;

        private void Awake()
        {
            arrowStyles.OnClick.AddListener(ArrowButton_OnClick);
            var rt = this.transform as RectTransform;
            widthObserver = new WidthChangeObserver(rt);
            widthObserver.OnChanged += WidthObs_OnWidthChanged;
        }

        private void Update()
        {
            // Width changes are found by polling here; WidthObs_OnWidthChanged is called from
            // within this tick.
            widthObserver.Tick();
        }

        private void WidthObs_OnWidthChanged()
        {
            // While closed, the height is fixed at minSize and width changes do not affect it.
            if (!IsOpen)
                return;
            RefreshSize();
        }

        private void ArrowButton_OnClick()
        {
            SetIsOpen(!IsOpen);
        }

        public void SetIsOpen(bool value)
        {
            IsOpen = value;

            arrowStyles.SetState(value ? 1 : 0);
            textCollapsed.gameObject.SetActive(!value);
            textExpanded.gameObject.SetActive(value);

            RefreshSize();
        }

        private void RefreshSize()
        {
            var size = this.minSize;
            if (IsOpen)
            {
                // The text's length is passed as the generator's initial capacity.
                var textGenerator = new TextGenerator(this.textExpanded.text.Length);
                // Generation settings use the current rect size, so the wrapped height follows the
                // panel width.
                var settings = textExpanded.GetGenerationSettings(new Vector2(
                    textExpanded.rectTransform.rect.width,
                    textExpanded.rectTransform.rect.height));
                size = textGenerator.GetPreferredHeight(this.textExpanded.text, settings) + textOffset;
            }
            this.myElement.preferredHeight = size;
        }
    }
}
