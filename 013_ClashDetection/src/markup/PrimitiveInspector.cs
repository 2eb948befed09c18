/*
 * Binds a background-and-border style panel to an IPrimitiveInspectorModel in both directions.
 * Awake routes each combo box selection and the border weight slider into model setters, and
 * ModelInternal subscribes Refresh to the model's OnModelWasChanged, so model changes are written
 * back into the controls. When any dropdown or the slider unfolds, its handler makes the other
 * controls of its section passive and enables the blocker over the other section; folding runs the
 * same handler with false and undoes it. Refresh also blocks background color while opacity is
 * None, and border color and weight while line type is None.
 */
using UnityEngine;
using ui.common;
using ui.text;
using iGUI;
using System;
using System.Collections.Generic;

namespace markup
{
    [RequireComponent(typeof(Area))]
    public abstract class PrimitiveInspector : BaseInspector
    {
        /// <summary>
        /// Backing field read by both Model and ModelInternal; it is changed only through
        /// ModelInternal, so the Refresh subscription always follows the current model.
        /// </summary>
        private IPrimitiveInspectorModel _model;

        public override IInspectorModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                // A model that is not an IPrimitiveInspectorModel becomes null through the as
                // cast, which detaches the previous model and makes Model return null.
                ModelInternal = value as IPrimitiveInspectorModel;
            }
        }

        #region Inner elements

        [SerializeField]
        private ComboBox backgroundColorComboBox;

        [SerializeField]
        private ComboBox backgroundOpacityComboBox;

        [SerializeField]
        private ComboBox borderColorComboBox;

        [SerializeField]
        private FloatInputWithSlider borderWeightInput;

        [SerializeField]
        private ComboBox borderLineTypeComboBox;

        [SerializeField]
        private Element panelTitle;

        [SerializeField]
        private Element backgroundTopBorder;

        [SerializeField]
        private Element backgroundColorLabel;

        [SerializeField]
        private Element backgroundOpacityLabel;

        [SerializeField]
        private Element borderTopBorder;

        [SerializeField]
        private Element borderColorLabel;

        [SerializeField]
        private Element borderWeightLabel;

        [SerializeField]
        private Element borderLineTypeLabel;

        [SerializeField]
        private Element backgroundSectionBlocker;

        [SerializeField]
        private Element borderSectionBlocker;

        #endregion

        public override List<iGUIElement> GetComboboxes ()
        {
            // Returns the item lists of the four combo boxes as iGUIElement; the border weight
            // slider is not a ComboBox and is left out.
            return new List<ComboBox>
            {
                backgroundColorComboBox,
                backgroundOpacityComboBox,
                borderColorComboBox,
                borderLineTypeComboBox
            }
            .ConvertAll(c => c.Items.GetComponent<iGUIElement>());
        }

        protected override void Awake()
        {
            base.Awake();
            // These handlers do nothing; the blockers change only when the Block methods below
            // enable or disable them.
            borderSectionBlocker.clickCallback += () => { };
            backgroundSectionBlocker.clickCallback += () => { };

            backgroundColorComboBox.Items.OnSelectedItemWasChanged += (long id) =>
            {
                // A null model or an id of -1 is ignored rather than cast into a ColorTypeEnum.
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BackgroundColor = (ColorTypeEnum)(int)id;
            };
            // Each fold event passes its bool straight through as isBlocked, so one handler both
            // freezes the rest of the panel and releases it.
            backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
            backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
            borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
            borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
            borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

            backgroundOpacityComboBox.Items.OnSelectedItemWasChanged += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BackgroundOpacity = (OpacityTypeEnum)(int)id;
            };

            borderColorComboBox.Items.OnSelectedItemWasChanged += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BorderColor = (ColorTypeEnum)(int)id;
            };

            borderWeightInput.OnValueWasChandged += (value) =>
            {
                if (ModelInternal == null)
                    return;
                // The slider's float is truncated toward zero, so 2.7 becomes a border weight of
                // 2.
                ModelInternal.BorderWeight = (int)value;
            };
            borderWeightInput.OnValueModifierWasChandged += (modifier) =>
            {
                if (ModelInternal == null)
                    return;
                // Step changes from the slider are left to the model's ChangeBorderWeight and are
                // not computed here.
                ModelInternal.ChangeBorderWeight(modifier);
            };
            borderLineTypeComboBox.Items.OnSelectedItemWasChanged += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BorderLineType = (LineTypeEnum)(int)id;
            };
        }

        protected virtual void Start()
        {
            // First paint from whatever model is set by then; with none, every control shows 0.
            Refresh();
        }

        protected override void Refresh()
        {
            // While the holder is hidden nothing is updated, and the controls catch up only on the
            // next Refresh.
            if (!iGUIHelper.IsVisible(holder))
                return;
            // Every control falls back to item or value 0 when no model is set.
            backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundColor : 0;
            backgroundOpacityComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundOpacity : 0;
            borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BorderColor : 0;
            borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;
            borderLineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BorderLineType : 0;

            // A background with opacity None has no visible color, so its combo box and label are
            // blocked; with no model nothing is blocked.
            bool blockBackgroundColor = ModelInternal != null && ModelInternal.BackgroundOpacity == OpacityTypeEnum.None;
            backgroundColorComboBox.Blocked = blockBackgroundColor;
            backgroundColorLabel.Blocked = blockBackgroundColor;

            // Line type None disables border weight and color but leaves the line type combo
            // enabled, so a border can be switched back on.
            bool blockBorderWeight = ModelInternal != null && ModelInternal.BorderLineType == LineTypeEnum.None;
            borderWeightInput.Blocked = blockBorderWeight;
            borderWeightLabel.Blocked = blockBorderWeight;
            borderColorComboBox.Blocked = blockBorderWeight;
            borderColorLabel.Blocked = blockBorderWeight;
        }

        private IPrimitiveInspectorModel ModelInternal
        {
            get
            {
                return _model;
            }
            set
            {
                // Setting the same instance again returns early, so Refresh is never subscribed
                // twice to one model.
                if (_model == value)
                    return;

                // The old model is unsubscribed before the swap, so a replaced model no longer
                // triggers Refresh here.
                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;
                _model = value;
                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }

        #region List of element's action

        /// <summary>
        /// Background color open: the opacity pair in its own section goes passive, and the border
        /// section is covered by its blocker, with the weight slider also made passive directly.
        /// The title and delete control are toggled in every handler.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            backgroundTopBorder.Passive = isBlocked;
            backgroundOpacityComboBox.Passive = isBlocked;
            backgroundOpacityLabel.Passive = isBlocked;
            borderSectionBlocker.setEnabled(isBlocked);
            borderWeightInput.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Background opacity open: mirrors the color handler, with the color pair made passive
        /// instead.
        /// </summary>
        private void BlockElementsExeptBackgroundOpacity(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            backgroundTopBorder.Passive = isBlocked;
            backgroundColorComboBox.Passive = isBlocked;
            backgroundColorLabel.Passive = isBlocked;
            borderSectionBlocker.setEnabled(isBlocked);
            borderWeightInput.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border color open: the weight and line type pairs go passive, and the background section
        /// is covered by its blocker.
        /// </summary>
        private void BlockElementsExeptBorderColor(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;
            backgroundSectionBlocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border weight open: the color and line type pairs go passive, and the background section
        /// is blocked.
        /// </summary>
        private void BlockElementsExeptBorderWeight(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;
            backgroundSectionBlocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border line type open: the color and weight pairs go passive, and the background section
        /// is blocked.
        /// </summary>
        private void BlockElementsExeptBorderLineType(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            backgroundSectionBlocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        #endregion
    }
}
