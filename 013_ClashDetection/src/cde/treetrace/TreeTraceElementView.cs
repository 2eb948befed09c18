/*
 * Unity UI view for one element of a tree trace: it shows an optional icon, a label and a loading
 * animation, and sizes the label through a LayoutElement. Refresh hands the view to the element,
 * which calls back the Show overload for its own type. Root elements get a fixed service icon and
 * file elements an icon chosen by extension. Widths come from measuring the label's text, capped
 * at maxWidth. Clicking raises OnClick, logging a statistic first for the Home type.
 */
using System;
using amazon.lib;
using aux;
using cde.homefolder;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using ui6;
using ui6.styles;
using vim;
using Color = UnityEngine.Color;

namespace cde.treetrace
{
    public class TreeTraceElementView : BaseView5, ITreeTraceElementView, IElementsWidthChecker, IPointerClickHandler
    {
        /// <summary>
        /// Used only on click, to decide whether the Home statistic is logged.
        /// </summary>
        [SerializeField]
        private TreeTraceElementType SupportedElementType;

        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private ZText label;

        [SerializeField]
        private GameObject loadingAnimHolder;

        [SerializeField]
        private RawImageAnimation loadingAnim;

        [SerializeField]
        private ToggleStyleController6 styleController;

        [Header("Layout (controlled from code)")]
        [SerializeField]
        private LayoutElement textLayoutElement;

        /// <summary>
        /// Width reserved for the icon; it is also the whole width reported for empty text.
        /// </summary>
        [SerializeField]
        private float baseWidth;

        /// <summary>
        /// Gap added between icon and text in GetPreferredWidth.
        /// </summary>
        [SerializeField]
        private float textSpacing;

        /// <summary>
        /// Upper bound on every measured text width.
        /// </summary>
        [SerializeField]
        private float maxWidth;

        [SerializeField]
        private float minimalTextWidth;

        public float ElementIconWidth => this.baseWidth;

        public float PaddingBetweenIconAndText => this.textSpacing;

        public float MinimalTextWidth => this.minimalTextWidth;

        public event Action OnClick;

        private void ConfigIcon(Sprite sprite, Color color)
        {
            // A missing sprite hides the icon object instead of showing an empty image.
            if (sprite == null)
            {
                this.iconImage.gameObject.SetActive(false);
                return;
            }
            this.iconImage.gameObject.SetActive(true);
            this.iconImage.sprite = sprite;
            this.iconImage.color = color;
        }

        public override void BeforeRelease()
        {
            // Style state is reset before the base release runs.
            this.styleController?.ResetBeforeRelease();
            base.BeforeRelease();
        }

        private void ConfigCollapsableLabel(CollapsableElement element)
        {
            this.label.text = element.Title;
            float textWidth = this.GetTextWidth(element);
            // The minimum is capped at maxWidth while the preferred width is not; this matters for
            // a FixWidth above maxWidth: 150 with maxWidth 100 gives min 100, preferred 150.
            this.textLayoutElement.minWidth = Mathf.Min(textWidth, this.maxWidth);
            this.textLayoutElement.preferredWidth = textWidth;
        }

        private void ConfigFileLabel(ElementWithTitle element)
        {
            this.label.text = element.Title;
            float textPreferredWidth = this.GetTextPreferredWidth(element.Title);
            this.textLayoutElement.minWidth = Mathf.Min(textPreferredWidth, this.maxWidth);
            this.textLayoutElement.preferredWidth = textPreferredWidth;
        }

        public void Refresh(ITreeTraceElement element)
        {
            // Double dispatch: the element picks the matching Show overload below.
            element.ShowIn(this);
        }

        private float GetTextWidth(CollapsableElement element)
        {
            // Collapsed elements get zero text width, leaving only the icon. A fixed width
            // overrides measurement and is not capped.
            if (element.Collapsed)
            {
                return 0f;
            }
            if (element.FixWidth.HasValue)
            {
                return element.FixWidth.Value;
            }
            return this.GetTextPreferredWidth(element.Title);
        }

        private void CheckSourceElementIsCorrect(ITreeTraceElement element)
        {
        }

        private void LogStatisticsIfRequired()
        {
            if (this.SupportedElementType == TreeTraceElementType.Home)
            {
                Statistics.AddStat(StatActionType.Home_Selected);
            }
        }

        public float GetPreferredWidth(string text)
        {
            // Empty or null text needs only the icon width. Otherwise text, gap and icon add up,
            // for example 80 + 4 + 24 = 108.
            if (string.IsNullOrEmpty(text))
            {
                return this.baseWidth;
            }
            return this.GetTextPreferredWidth(text) + this.textSpacing + this.baseWidth;
        }

        public float GetTextPreferredWidth(string text)
        {
            TextGenerator textGenerator = new TextGenerator();
            // Measures with the label's own font settings at its current rect size.
            TextGenerationSettings generationSettings = this.label.GetGenerationSettings(this.label.rectTransform.rect.size);
            textGenerator.PopulateWithErrors(text, generationSettings, base.gameObject);
            // Divides by pixelsPerUnit to turn generator pixels into layout units, so 240 at 2 per
            // unit gives 120. It then caps at maxWidth, so 120 becomes 100 when maxWidth is 100.
            float preferredWidth = textGenerator.GetPreferredWidth(text, generationSettings) / this.label.pixelsPerUnit;
            return Mathf.Min(preferredWidth, this.maxWidth);
        }

        private void ResolveAndConfigIcon(ElementWithTitle element)
        {
            string text = element.Title ?? string.Empty;
            string value = string.Empty;
            // The extension is everything after the last dot: model.rvt gives rvt. README, a
            // trailing dot and a null title all give an empty extension.
            int dotIndex = text.LastIndexOf('.');
            if (dotIndex >= 0 && text.Length > dotIndex + 1)
            {
                value = text.Substring(dotIndex + 1);
            }
            // Icon and tint come from the color data for that extension at the icon48_x_48
            // resolution.
            FullFileColorData fullFileColorData = SerializedDataHolder.GetFullFileColorData(value, SerializedDataHolder.IconResolutions.icon48_x_48);
            this.ConfigIcon(TextureHelper.CreateSprite(fullFileColorData.icon), fullFileColorData.iconColor);
        }

        void ITreeTraceElementView.Show(HomeElement element)
        {
            this.CheckSourceElementIsCorrect(element);
        }

        void ITreeTraceElementView.Show(MultiDotTruncationElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            // The label shows the titles of the elements behind this truncation element; icon and
            // widths stay unchanged.
            this.label.text = element.GetElementsTitlesBehind();
        }

        void ITreeTraceElementView.Show(BoxRootElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            // Root elements use a fixed service icon in white and collapsable sizing.
            this.ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.boxIcon24), Color.white);
            this.ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(ProcoreRootElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            this.ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.procoreIcon24), Color.white);
            this.ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(ForgeRootElement forgeRootElement)
        {
            this.CheckSourceElementIsCorrect(forgeRootElement);
            this.ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.forgeIcon24), Color.white);
            this.ConfigCollapsableLabel(forgeRootElement);
        }

        void ITreeTraceElementView.Show(BoxFileElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            this.ResolveAndConfigIcon(element);
            this.ConfigFileLabel(element);
        }

        void ITreeTraceElementView.Show(ProcoreFileElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            this.ResolveAndConfigIcon(element);
            this.ConfigFileLabel(element);
        }

        void ITreeTraceElementView.Show(ForgeFileElement forgeFileElement)
        {
            this.CheckSourceElementIsCorrect(forgeFileElement);
            this.ResolveAndConfigIcon(forgeFileElement);
            this.ConfigFileLabel(forgeFileElement);
        }

        void ITreeTraceElementView.Show(CollapsableElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            this.ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(LoadingIndicatorElement element)
        {
            this.CheckSourceElementIsCorrect(element);
            // Shows the holder and starts the animation.
            this.loadingAnimHolder.SetActive(true);
            this.loadingAnim.Play();
        }

        void ITreeTraceElementView.Show(ErrorLoadingIndicatorElement element)
        {
            this.CheckSourceElementIsCorrect(element);
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            this.LogStatisticsIfRequired();
            // Copied to a local first, so a handler removed between the check and the call cannot
            // cause a null invocation.
            Action onClick = this.OnClick;
            if (onClick != null)
            {
                onClick();
            }
        }
    }
}
