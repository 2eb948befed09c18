/*
 * Applies colors, texture, font and title from serialized per-state style data to the required
 * Element, switching between normal, hover and passive looks as an interactive area changes.
 * Assigning an area through InteractiveAreaSilence moves the mouse and accessibility handlers from
 * the old area to the new one, and Start falls back to the element itself when no area is set.
 * Each event handler leads to RefreshStyle or SetNormalStyle, and RefreshStyle picks the state set
 * from play mode, area activity and mouse hover. Subclasses change what is drawn by overriding
 * styleData, which every Set*Style method reads.
 */
using iGUI;
using System;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Element))]
    public class StyleController : MonoBehaviour
    {
        [Serializable]
        public class StyleSet
        {
            public Color background = Color.white;
            public Color text = Color.white;
        }

        /// <summary>
        /// Everything one look needs: the three color sets, plus a texture, font and title shared
        /// by all three states.
        /// </summary>
        [Serializable]
        public class StyleData
        {
            public string title;
            public Font font;
            public int fontsize;
            public Texture2D texture;
            /// <summary>
            /// When set, a null texture is still written to the element, which clears its image;
            /// otherwise a null texture leaves the image alone.
            /// </summary>
            public bool forceUpdateTexture;
            public StyleSet normal = new StyleSet();
            public StyleSet hover = new StyleSet();
            public StyleSet passive = new StyleSet();
        }

        [SerializeField]
        protected StyleData _styleData = new StyleData();

        private Area _interactiveArea;

        public Element VisibleElement { get; protected set; }

        /// <summary>
        /// Changes the area and moves the subscriptions without redrawing. Unsubscribing before the
        /// field changes is what detaches the handlers from the old area; reversing the order would
        /// leave the old area calling into this controller.
        /// </summary>
        protected Area InteractiveAreaSilence
        {
            get { return _interactiveArea; }

            set
            {
                if (_interactiveArea == value)
                {
                    return;
                }

                UnSubscribe();
                _interactiveArea = value;
                Subscribe();
            }
        }

        /// <summary>
        /// Does the same swap as InteractiveAreaSilence, then redraws so the new area's state shows
        /// at once.
        /// </summary>
        public virtual Area InteractiveArea
        {
            get
            {
                return InteractiveAreaSilence;
            }

            set
            {
                if (InteractiveAreaSilence == value)
                {
                    return;
                }

                InteractiveAreaSilence = value;
                RefreshStyle();
            }
        }

        //##################
        #region Events

        protected virtual void Awake()
        {
            Initialize();
        }

        protected virtual void Initialize()
        {
            VisibleElement = GetComponent<Element>();
        }

        /// <summary>
        /// Runs after Awake, so VisibleElement is already set; with no area assigned, the element
        /// itself becomes the area.
        /// </summary>
        protected virtual void Start()
        {
            if (InteractiveArea == null)
            {
                InteractiveAreaSilence = VisibleElement;
            }

            RefreshStyle();
        }

        public virtual void Reset()
        {
            SetNormalStyle();
        }

        private void OnChangeAccessibilityCallback(bool active)
        {
            RefreshStyle();
        }

        private void OnRefresh()
        {
            if (!InteractiveArea.Active)
            {
                return;
            }

            RefreshStyle();
        }

        /// <summary>
        /// Becoming hot and releasing the mouse both return to the normal look, but only on an
        /// active area that reacts to mouse over.
        /// </summary>
        private void OnBecomeHot()
        {
            if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
            {
                return;
            }

            SetNormalStyle();
        }

        private void OnMouseUp()
        {
            if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
            {
                return;
            }

            SetNormalStyle();
        }

        /// <summary>
        /// Checks the caller's flag rather than the area's; OnRefresh then requires the area to be
        /// active before RefreshStyle chooses hover or normal.
        /// </summary>
        private void OnMouseOver(iGUIElement caller)
        {
            if (caller.ignoreMouseOver)
            {
                return;
            }

            OnRefresh();
        }

        private void OnMouseOut(iGUIElement caller)
        {
            if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
            {
                return;
            }

            SetNormalStyle();
        }

        /// <summary>
        /// Reads through the virtual InteractiveArea getter, which here and in the shown subclass
        /// returns the stored field; a null area subscribes nothing.
        /// </summary>
        private void Subscribe()
        {
            if (InteractiveArea == null)
            {
                return;
            }

            Area ia = InteractiveArea;
            ia.changeAccessibilityCallback += OnChangeAccessibilityCallback;
            ia.mouseOverCallback += OnMouseOver;
            ia.mouseOutCallback += OnMouseOut;
            ia.onHot += OnBecomeHot;
            ia.onMouseUp += OnMouseUp;
        }

        private void UnSubscribe()
        {
            if (InteractiveArea == null)
            {
                return;
            }

            Area ia = InteractiveArea;
            ia.changeAccessibilityCallback -= OnChangeAccessibilityCallback;
            ia.mouseOverCallback -= OnMouseOver;
            ia.mouseOutCallback -= OnMouseOut;
            ia.onHot -= OnBecomeHot;
            ia.onMouseUp -= OnMouseUp;
        }

        #endregion

        public virtual StyleData styleData
        {
            get { return _styleData; }
        }

        public string GetText()
        {
            return styleData.title;
        }

        /// <summary>
        /// Only stores the text. The element's title changes on the next style refresh, and an
        /// empty string leaves the shown title unchanged.
        /// </summary>
        public void SetText(string str)
        {
            styleData.title = str;
        }

        protected void SetTexture(Texture2D texture)
        {
            if (VisibleElement == null)
            {
                return;
            }

            VisibleElement.Image = texture;
        }

        public event Action<Color, Color> ColorsChanged;
        /// <summary>
        /// Compares before writing, so ColorsChanged fires only when either color actually differs.
        /// The style's own normal text color is reset to white on every call.
        /// </summary>
        protected virtual void SetColor(Color labelColor, Color backgroundColor)
        {
            if (VisibleElement == null)
            {
                return;
            }

            bool changed = VisibleElement.labelColor != labelColor || VisibleElement.backgroundColor != backgroundColor;
            VisibleElement.labelColor = labelColor;
            VisibleElement.backgroundColor = backgroundColor;

            VisibleElement.Style.normal.textColor = Color.white;

            if (changed && ColorsChanged != null)
            {
                ColorsChanged(labelColor, backgroundColor);
            }
        }

        public event Action<Font, int> FontChanged;
        /// <summary>
        /// FontChanged fires only when the font or size differs from the element's current style.
        /// </summary>
        protected void SetFont(Font font, int fontSize)
        {
            if (VisibleElement == null)
            {
                return;
            }

            bool changed = VisibleElement.Style.font != font || VisibleElement.Style.fontSize != fontSize;
            VisibleElement.Style.font = font;
            VisibleElement.Style.fontSize = fontSize;

            if (changed && FontChanged != null)
            {
                FontChanged(font, fontSize);
            }
        }

        protected void SetStyle(StyleSet set)
        {
            SetColor(set.text, set.background);
        }

        protected void SetTitle(string title)
        {
            if (VisibleElement == null)
            {
                return;
            }

            VisibleElement.Title = title;
        }

        /// <summary>
        /// The texture, font and title steps are the same in all three state methods; only the
        /// color set differs. Font and title are skipped when unset, so the element keeps what it
        /// had.
        /// </summary>
        protected virtual void SetNormalStyle()
        {
            SetStyle(styleData.normal);
            if (styleData.texture != null || styleData.forceUpdateTexture)
            {
                SetTexture(styleData.texture);
            }

            if (styleData.font != null)
            {
                SetFont(styleData.font, styleData.fontsize);
            }

            if (!string.IsNullOrEmpty(styleData.title))
            {
                SetTitle(styleData.title);
            }
        }

        protected virtual void SetHoverStyle()
        {
            SetStyle(styleData.hover);
            if (styleData.texture != null || styleData.forceUpdateTexture)
            {
                SetTexture(styleData.texture);
            }

            if (styleData.font != null)
            {
                SetFont(styleData.font, styleData.fontsize);
            }

            if (!string.IsNullOrEmpty(styleData.title))
            {
                SetTitle(styleData.title);
            }
        }

        protected virtual void SetPassiveStyle()
        {
            SetStyle(styleData.passive);
            if (styleData.texture != null || styleData.forceUpdateTexture)
            {
                SetTexture(styleData.texture);
            }

            if (styleData.font != null)
            {
                SetFont(styleData.font, styleData.fontsize);
            }

            if (!string.IsNullOrEmpty(styleData.title))
            {
                SetTitle(styleData.title);
            }
        }

        /// <summary>
        /// Chooses the state: outside play mode it is always normal; no area or an inactive one
        /// gives passive; otherwise hover while the mouse is over the area, else normal. Example:
        /// an active area under the mouse gives the hover set.
        /// </summary>
        public virtual void RefreshStyle()
        {
            if (!Application.isPlaying)
            {
                SetNormalStyle();
                return;
            }

            if (InteractiveArea == null || !InteractiveArea.Active)
            {
                SetPassiveStyle();
                return;
            }

            if (InteractiveArea.IsMouseOver)
            {
                SetHoverStyle();
                return;
            }

            SetNormalStyle();
        }

        /// <summary>
        /// Overwrites all six colors from the two ColorSets, then redraws through OnValidate.
        /// </summary>
        public virtual void UpdateColors(ColorSet background, ColorSet text)
        {
            _styleData.normal.background = background.normalColor;
            _styleData.hover.background = background.hoverColor;
            _styleData.passive.background = background.passiveColor;

            _styleData.normal.text = text.normalColor;
            _styleData.hover.text = text.hoverColor;
            _styleData.passive.text = text.passiveColor;

            OnValidate();
        }

        public void UpdateFont(Font font, int fontSize)
        {
            SetFont(font, fontSize);
        }

        /// <summary>
        /// Makes sure the data object exists before RefreshStyle reads it.
        /// </summary>
        protected virtual void OnValidate()
        {
            if (_styleData == null)
            {
                _styleData = new StyleData();
            }

            RefreshStyle();
        }

        public virtual void Apply()
        {
            OnValidate();
        }
    }
}
