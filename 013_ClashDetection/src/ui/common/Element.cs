/*
 * Text element that localizes its title, clips it to fit its rect with a trailing ellipsis,
 * converts it for right-to-left display and draws it with its own GUIStyle. Setting Title or
 * TitleSilence feeds LocalazedText, which sets VisibleText and, when tooltip updating is on, gives
 * a clipped element its full title as tooltip. The element stays subscribed to language changes
 * only while it has a title or tooltip to relocalize, and LocalizeVisibleText redoes both on each
 * change. Repaint draws label through the style and records the hovered element's tooltip in the
 * shared TooltipCache.
 */
using System;
using aux;
using RTL;
using UnityEngine;
using Daltalia.Localization;

namespace ui.common
{
    public class Element : Area
    {
        /// <summary>
        /// _title holds the raw title, _localizedText its translation, and _visibleText the clipped
        /// form that label.text is built from.
        /// </summary>
        private string _title;
        private string _localizedText;
        protected string _visibleText;

        private string _tooltip;

        [SerializeField]
        protected bool shouldBeLocalized = true;

        [NonSerialized]
        private bool wasLocalizationSubscribed;

        /// <summary>
        /// Reused description of the style's font for the word-wrapped right-to-left conversion.
        /// </summary>
        private UnityFontInfo fontInfo = new UnityFontInfo();

        [SerializeField]
        protected GUIStyle style;

        [NonSerialized]
        protected GUIContent temporaryContent = new GUIContent();

        /// <summary>
        /// When set, Clip limits the height by MaxElementHeight instead of the rect height.
        /// </summary>
        [NonSerialized]
        public bool isShrinked;

        /// <summary>
        /// While true, LocalazedText overwrites Tooltip on each change; Start adopts an editor-set
        /// label tooltip only while it is false.
        /// </summary>
        [SerializeField]
        private bool updateTooltip = true;

        public virtual string TitleSilence
        {
            get { return _title; }
            set
            {
                if (_title == value) { return; }

                _title = value;
                LocalazedText = _title;
            }
        }

        public virtual string Title
        {
            get { return TitleSilence; }
            set
            {
                // Compares and sets through TitleSilence so an override of it applies here too;
                // the event fires only on a real change, after the text is refreshed.
                if (TitleSilence == value) { return; }

                TitleSilence = value;

                if (TitleChanged != null)
                {
                    TitleChanged(_title);
                }
            }
        }

        public event Action<string> TitleChanged;

        public bool IsShouldBeLocalized 
        {
            get { return shouldBeLocalized; }
        }

        public bool IsShouldBeLocalized_Editor
        {
            set { shouldBeLocalized = value; }
        }

        public string LocalazedText
        {
            get
            {
                return _localizedText;
            }
            protected set
            {
                // FullName is passed along with the text to Localize; when localization is off or
                // not yet instantiated the raw value is used.
                var localized =
                    shouldBeLocalized
                    && LocalizationImpl.IsInstantiated()
                        ? LocalizationImpl.Instance.Localize(value, FullName)
                    :
                        value;
                // Stopping on an unchanged result skips re-clipping, the event and the tooltip
                // update.
                if (_localizedText == localized)
                {
                    return; 
                }

                _localizedText = localized;

                if (OnLocalizedTitleWasChanged != null)
                {
                    OnLocalizedTitleWasChanged(_localizedText);
                }

                // VisibleText must be set before IsClipped is read below, because Clip stores the
                // shortened text that IsClipped compares with this localized text.
                VisibleText = _localizedText;

                if (updateTooltip)
                {
                    // Example: a title "Settings panel" shown as "Settings p..." gets the full
                    // title as tooltip, while an unclipped title clears the tooltip.
                    Tooltip = IsClipped ? _title : string.Empty;
                }

                // A language-change subscription is kept only while there is a title or tooltip to
                // relocalize.
                if (shouldBeLocalized)
                {
                    if (!string.IsNullOrEmpty(_title))
                    {
                        LocalizationSubscribe();
                    }
                    else if (string.IsNullOrEmpty(_tooltip))
                    {
                        LocalizationUnSubscribe();
                    }
                }
            }
        }
        public event Action<string> OnLocalizedTitleWasChanged;

        public virtual String VisibleText
        {
            get
            {
                return _visibleText;
            }
            protected set
            {
                // 1. Clip
                var clip = this.Clip(value);
                
                // Clip has already updated shortenerContent at this point, so IsClipped stays
                // current even when the clipped text is unchanged.
                if (_visibleText == clip)
                {
                    return;
                }
                _visibleText = clip;

                // 2. Transform char mass to RTL
                fontInfo.Font = style.font;
                fontInfo.FontSize = style.fontSize;
                fontInfo.FontStyle = style.fontStyle;

                // If word wrap on - calc text size
                if (style.wordWrap)
                {
                    // Word-wrapped text is converted for the rect's current width and font; with
                    // wrapping off no width or font is passed.
                    var w = this.rect.width;
                    label.text = UnityHelpers.RTLConvert(_visibleText, w, fontInfo);
                }
                // Or not
                else
                {
                    label.text = UnityHelpers.RTLConvert(_visibleText);
                }
            }
        }

        public float EstimateWidth(string text)
        {
            temporaryContent.text = text;
            var size = style.CalcSize(temporaryContent);
            return size.x;
        }

        public virtual string RenderedText
        {
            get { return label.text; }
        }

        /// <summary>
        /// Handler for language changes: re-applying Title relocalizes the text, and the tooltip is
        /// localized again from its raw value.
        /// </summary>
        public virtual void LocalizeVisibleText()
        {
            LocalazedText = Title;
            ComputeVisibleTooltip(Tooltip);
        }

        /// <summary>
        /// Re-clips the stored localized text against the current rect; with no text it only
        /// rebuilds the visible tooltip.
        /// </summary>
        public virtual void RefreshVisibleText()
        {
            if (!string.IsNullOrEmpty(LocalazedText))
            {
                VisibleText = LocalazedText;
            }
            else if (!string.IsNullOrEmpty(Tooltip))
            {
                ComputeVisibleTooltip(Tooltip);
            }
        }

        public bool IsUpdateTooltip
        {
            get { return updateTooltip; }
        }

        public bool IsUpdateTooltip_Editor
        {
            set
            {
                updateTooltip = value;
            }
        }

        public string Tooltip
        {
            get
            {
                return _tooltip;
            }
            set
            {
                if (_tooltip == value) { return; }

                _tooltip = value;

                ComputeVisibleTooltip(_tooltip);

                // Mirrors LocalazedText: a non-empty tooltip keeps the subscription, which is
                // dropped only when the title is empty as well.
                if (shouldBeLocalized)
                {
                    if (!string.IsNullOrEmpty(_tooltip))
                    {
                        LocalizationSubscribe();
                    }
                    else if (string.IsNullOrEmpty(_title))
                    {
                        LocalizationUnSubscribe();
                    }
                }
            }
        }

        private void ComputeVisibleTooltip(string tooltip)
        {
            var localized = shouldBeLocalized ? LocalizationImpl.Instance.Localize(tooltip, FullName) : tooltip;
            // Tooltips are converted with a fixed width of 512 and no font details.
            label.tooltip = UnityHelpers.RTLConvert(localized, 512f, null);
        }

        protected override void Start()
        {
            base.Start();
            if (Application.isPlaying && string.IsNullOrEmpty(TitleSilence))
            {
                // Became kind oh harnya temp workaround for keeping titles from the editors
                TitleSilence = label.text;
            }

            // With updateTooltip on, LocalazedText manages the tooltip, so an editor-set label
            // tooltip is adopted only when it is off.
            if (!updateTooltip && string.IsNullOrEmpty(Tooltip) && !string.IsNullOrEmpty(label.tooltip))
            {
                Tooltip = label.tooltip;
            }

            RefreshVisibleText();
        }

        private void LocalizationSubscribe()
        {
            if (wasLocalizationSubscribed)
            {
                return;
            }

            LocalizationImpl.Instance.OnLanguageWasChanged += LocalizeVisibleText;
            wasLocalizationSubscribed = true;
        }

        private void LocalizationUnSubscribe()
        {
            if (!wasLocalizationSubscribed) { return; }

            LocalizationImpl.Instance.OnLanguageWasChanged -= LocalizeVisibleText;
            wasLocalizationSubscribed = false;
        }

        public Texture2D Image 
        {
            get
            {
                return style.normal.background;
            }

            set
            {
                if (style.normal.background == value) { return; }

                style.normal.background = value;

                if (ImageChanged != null)
                {
                    ImageChanged(style.normal.background);
                }
            }
        }

        public event Action<Texture2D> ImageChanged;

        public GUIStyle Style {
            get
            {
                return style;
            }
            set
            {
                style = value;
            }
        }

        public override void onCreate()
        {
            base.onCreate();
            // Each new element gets its own blank style copied from GUIStyle.none, so edits to it
            // leave the shared default untouched.
            style = new GUIStyle(GUIStyle.none);
        }

        public virtual Color LabelColor
        {
            get
            {
                return labelColor;
            }
            set
            {
                labelColor = value;
            }
        }

        /// <summary>
        /// Static, so it is shared by all elements: it holds the tooltip of whichever element was
        /// last repainted under the mouse.
        /// </summary>
        public static string TooltipCache { get; set; }

        protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            base.EventDispatcher(eventTypeForControl, currentEvent);

            if (!Visible) { return; }

            if (eventTypeForControl == EventType.Repaint)
            {
                if (style != null)
                {
                    // Word wrap and clipping are backed up because right-to-left mode turns
                    // wrapping off for this draw only; the disposer puts both back once drawing is
                    // done.
                    var wordWrapBackup = style.wordWrap;
                    var clippingBackup = style.clipping;

                    Action action = () =>
                        {
                            style.wordWrap = wordWrapBackup;
                            style.clipping = clippingBackup;
                        };

                    if (UnityHelpers.IsRTLEnabled)
                    {
                        // Wrapped text was already converted for the rect width by RTLConvert in
                        // VisibleText.
                        style.wordWrap = false;
                    }

                    using (new ActionDisposer(action))
                    {
                        style.Draw(rect, label, Id);
                    }

                    if (IsMouseOver)
                    {
                        TooltipCache = label.tooltip;
                    }
                }
            }
        }

        public bool IsClipped
        {
            get
            {
                // True only when the style clips and Clip produced something other than the
                // localized text, as when an ellipsis was added.
                return style != null
                    && style.clipping == TextClipping.Clip
                    && shortenerContent.text != LocalazedText;
            }
        }


        protected string Clip(string value)
        {
            // Every return path hands back shortenerContent.text, so it holds the last result that
            // IsClipped reads.
            shortenerContent.text = value;

            if (style == null || style.clipping != TextClipping.Clip)
            {
                return shortenerContent.text;
            }

            if (string.IsNullOrEmpty(value))
            {
                return shortenerContent.text;
            }

            var maxSize = rect.size;
            if (isShrinked)
            {
                // A shrinked element may grow up to MaxElementHeight, 512 by default, instead of
                // keeping its rect height.
                maxSize.y = MaxElementHeight;
            }
            var textSize = Vector2.zero;

            // Calc real size for big text
            CalculateMinSize(shortenerContent, maxSize.x, ref textSize);

            // Clip till nice size
            while (!MatchSize(textSize, maxSize))
            {
                // Drops one character per pass and measures it with the ellipsis. Example: if
                // "Hello World" is too wide but "Hello W..." fits, the loop tries "Hello Worl...",
                // "Hello Wor..." and so on and stops at "Hello W...".
                value = value.Substring(0, value.Length - 1);
                // When nothing is left, the last measured text is returned although it does not
                // fit; for a one-character text that is the original text.
                if (string.IsNullOrEmpty(value))
                {
                    break;
                }

                shortenerContent.text = value + shortSigns;
                CalculateMinSize(shortenerContent, maxSize.x, ref textSize);
            }
            

            return shortenerContent.text;
        }

        protected virtual Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
        {
            // Wrapped text keeps the full width and is measured by height; unwrapped text is
            // measured by its minimum single-line width.
            if (style.wordWrap)
            {
                size.x = maxWidth;
                size.y = style.CalcHeight(content, maxWidth);
            }
            else
            {
                // maxWidth is reused only as the out slot for the maximum width, which is
                // discarded.
                style.CalcMinMaxWidth(content, out size.x, out maxWidth);
                size.y = style.CalcHeight(content, size.x);
            }

            return size;
        }

        protected virtual bool MatchSize(Vector2 textSize, Vector2 elementSize)
        {
            if (style.wordWrap)
            {
                // Approximately lets text exactly as large as the element count as fitting despite
                // float error.
                return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);
            }

            return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
        }

        [NonSerialized]
        private GUIContent shortenerContent = new GUIContent();
        protected const string shortSigns = "...";
      
        protected virtual void OnValidate()
        {
            // Re-raises TitleChanged after inspector edits so listeners pick up the serialized
            // title.
            if (TitleChanged != null)
            {
                TitleChanged(Title);
            }
        }

        [NonSerialized]
        public float MaxElementHeight = 512f;

        [ContextMenu("Update title")]
        private void UpdateTitle()
        {
            Title = label.text; 
        }
    }
}
