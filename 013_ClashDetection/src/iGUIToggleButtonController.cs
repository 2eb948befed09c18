/*
 * A two-state button that draws itself with one of two colour sets and reports clicks and state
 * changes. Awake finds the panel and hooks clicks from the base area into OnClickAction, which
 * forwards them to three kinds of listener. SetState stores the state, restyles and raises
 * stateChanged. The overridden style setters pick the on or off colour set from the current state,
 * and SetStyle applies it to the panel and label.
 */
using iGUI;
using UnityEngine;
using System;

[ExecuteInEditMode]
public class iGUIToggleButtonController : iGUIStyleController {

        [SerializeField]
        iGUIPanel panel;

        [SerializeField]
        iGUILabel label;

        /// <summary>
        /// Colour sets for the off and on states; the style setters choose between them by the
        /// current state.
        /// </summary>
        [SerializeField]
        public ToggleButtonColors stateOff;

        [SerializeField]
        public ToggleButtonColors stateOn;

        public iGUIAction[] onClick;

        /// <summary>
        /// Not serialized, so it can only be assigned from code at run time.
        /// </summary>
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback clickCallback;

        public event Action<iGUIToggleButtonController> clickCallback2;
        public event Action<bool> stateChanged;

        [System.Serializable]
        public class ToggleButtonColors {
            public TextureColorStyle textureStyle = new TextureColorStyle();
            public ColorSet textStyle = new ColorSet();
        }

        [SerializeField]
        bool _state;

        public bool On
        {
            get { return _state; }
        }

        protected override void Awake() {
            base.Awake();

            if (panel == null) {
                panel = GetComponentInChildren<iGUIPanel>();
                if (panel == null) Debug.LogError("no panel");
            }

            RefreshAppearence();

            // A click only notifies listeners; it does not flip the state, so a listener has to
            // call Toggle or SetState itself.
            area.clickCallback += OnClickAction;
        }

        public int CurrentState {
            get { return (On ? 1 : 0); }
            // Only 1 means on, so a value such as 2 or -1 turns the button off.
            set { SetState(value == 1 ? true : false); }
        }

        /// <summary>
        /// Переключить состояние кнопки
        /// </summary>
        public void Toggle() {
            SetState(!_state);
        }

        public void SetState(bool on) {
            // Setting the state it already has does nothing, so stateChanged fires only on a real
            // change; for example SetState(true) twice raises it once.
            if (_state != on) {
                _state = on;
                RefreshStyle();
                if (stateChanged != null) stateChanged(_state);
            }
        }

        void OnClickAction(iGUIElement caller) {
            if (clickCallback != null) clickCallback(caller);
            if (clickCallback2 != null) clickCallback2(this);
            // Entries left empty in the inspector are skipped.
            foreach (var a in onClick) {
                if (a != null) a.act(caller);
            }
        }

        /// <summary>
        /// Each listed scheme writes the same colours into both stateOff and stateOn, so after it
        /// runs the two states share texture and text colours. None returns before RefreshStyle and
        /// keeps the current colours.
        /// </summary>
        protected override void SetColorScheme(ColorSchemeEnum scheme) {
            switch (scheme) {
                case ColorSchemeEnum.None:
                        return;
                case ColorSchemeEnum.OnGray: {
                    stateOff.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);

                    stateOff.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                }
                    break;
                case ColorSchemeEnum.OnWhite: {
                    stateOff.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);

                    // On white the text uses its own default colour, while hover and disabled
                    // match the texture.
                    stateOff.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                }
                    break;
                case ColorSchemeEnum.OnBlack: {
                    stateOff.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);

                    stateOff.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                }
                    break;
            }

            RefreshStyle();
        }

        protected override void SetFontSheme(FontSchemeEnum scheme) {
            // This tests the fontScheme field rather than the argument, so None in the field
            // blocks any font change; schemes not listed below leave the font as it is.
            if (fontScheme == FontSchemeEnum.None) return;

            switch (scheme) {
                default:
                    break;
                case FontSchemeEnum.FontBold14:
                    SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontLight14:
                    SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontMedium14:
                    SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontRegular14:
                    SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14);
                    break;
            }
        }

        protected override void SetNormalStyle() {
            base.SetNormalStyle();
            // Hover and passive below use the same choice, so after SetState flips _state a
            // restyle switches every look to the other set.
            ToggleButtonColors thisStyle = On ? stateOn : stateOff;
            SetStyle(thisStyle.textureStyle.normalTexture,
                thisStyle.textureStyle.normalColor,
                thisStyle.textStyle.normalColor);
        }

        protected override void SetHoverStyle() {
            base.SetHoverStyle();
            ToggleButtonColors thisStyle = On ? stateOn : stateOff;
            SetStyle(thisStyle.textureStyle.hoverTexture,
                thisStyle.textureStyle.hoverColor,
                thisStyle.textStyle.hoverColor);
        }

        protected override void SetPassiveStyle() {
            base.SetPassiveStyle();
            ToggleButtonColors thisStyle = On ? stateOn : stateOff;
            SetStyle(thisStyle.textureStyle.passiveTexture,
                thisStyle.textureStyle.passiveColor,
                thisStyle.textStyle.passiveColor);
        }

        void SetStyle(Texture2D texture, Color texColor, Color labelColor) {
            panel.backgroundColor = texColor;
            // A null texture keeps the panel's current background, while the colour is always
            // replaced.
            if (texture != null)
                panel.style.normal.background = texture;

            // The label is optional, since Awake never looks one up.
            if (label != null) {
                label.labelColor = labelColor;
            }
        }

}
