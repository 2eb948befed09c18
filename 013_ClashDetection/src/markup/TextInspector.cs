/*
 * Binds a text-markup style panel to an ITextInspectorModel in both directions. Awake routes item
 * clicks on the combo boxes, the alignment radio group and the two sliders into model setters, and
 * ModelInternal subscribes Refresh to OnModelWasChanged so model changes are pushed back into the
 * controls. The panel has three sections, each under a blocker: section1 covers text, section2
 * background and section3 border. Unfolding any dropdown or slider makes the rest of its own
 * section passive and enables the other two blockers, and folding runs the same handler with false
 * to undo it. Unlike PrimitiveInspector, combo choices arrive through OnItemWasClicked rather than
 * OnSelectedItemWasChanged.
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
    public class TextInspector : BaseInspector
    {
        /// <summary>
        /// Backing field shared by Model and ModelInternal; it is changed only through
        /// ModelInternal so the Refresh subscription moves with it.
        /// </summary>
        private ITextInspectorModel _model;

        public override IInspectorModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                // A model that is not an ITextInspectorModel becomes null through the as cast,
                // which detaches the old model and makes Model return null.
                ModelInternal = value as ITextInspectorModel;
            }
        }

        #region Inner elements

        [SerializeField]
        private ComboBox textColorComboBox;

        [SerializeField]
        private FloatInputWithSlider textSizeInput;

        [SerializeField]
        private RadioGroup textAlignmentGroup;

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
        private Element textTopBorder;

        [SerializeField]
        private Element textColorLabel;

        [SerializeField]
        private Element textSizeLabel;

        [SerializeField]
        private Element textAlignmentLabel;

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
        private Element section1Blocker;

        [SerializeField]
        private Element section2Blocker;

        [SerializeField]
        private Element section3Blocker;

        #endregion

        public override List<iGUIElement> GetComboboxes ()
        {
            // Returns the item lists of the five combo boxes as iGUIElement; the two sliders and
            // the alignment radio group are not ComboBox and are left out.
            return new List<ComboBox>
            {
                textColorComboBox,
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
            // These handlers do nothing; the three blockers change only through setEnabled in the
            // Block methods below.
            section1Blocker.clickCallback += () => { };
            section2Blocker.clickCallback += () => { };
            section3Blocker.clickCallback += () => { };
            // Each fold event passes its bool directly as isBlocked, so one handler both locks the
            // other sections and unlocks them.
            textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
            textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
            backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
            backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;

            borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
            borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
            borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

            // A null model or an id of -1 is ignored rather than cast into a ColorTypeEnum.
            textColorComboBox.Items.OnItemWasClicked += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.TextColor = (ColorTypeEnum)(int)id;
            };

            textSizeInput.OnValueWasChandged += (value) =>
            {
                if (ModelInternal == null)
                    return;
                // The slider value is truncated toward zero, so 14.9 becomes a text size of 14.
                ModelInternal.TextSize = (int)value;
            };
            textSizeInput.OnValueModifierWasChandged += (modifier) =>
            {
                if (ModelInternal == null)
                    return;
                // Step changes are left to the model's ChangeTextSize and are not computed here.
                ModelInternal.ChangeTextSize(modifier);
            };
            // The radio group raises its click event directly, not through an Items list, and its
            // id is cast to TextAlignmentEnum.
            textAlignmentGroup.OnItemWasClicked += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.TextAlignment = (TextAlignmentEnum)(int)id;
            };

            // Background and border combos follow the same pattern: -1 or no model is ignored,
            // otherwise the id is cast to the property's enum.
            backgroundColorComboBox.Items.OnItemWasClicked += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BackgroundColor = (ColorTypeEnum)(int)id;
            };

            backgroundOpacityComboBox.Items.OnItemWasClicked += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BackgroundOpacity = (OpacityTypeEnum)(int)id;
            };

            borderColorComboBox.Items.OnItemWasClicked += (long id) =>
            {
                if (ModelInternal == null || id == -1)
                    return;
                ModelInternal.BorderColor = (ColorTypeEnum)(int)id;
            };

            borderWeightInput.OnValueWasChandged += (value) =>
            {
                if (ModelInternal == null)
                    return;
                // Truncated toward zero like the text size, so 3.5 becomes a border weight of 3.
                ModelInternal.BorderWeight = (int)value;
            };
            borderWeightInput.OnValueModifierWasChandged += (modifier) =>
            {
                if (ModelInternal == null)
                    return;
                // Step changes to the border weight are left to the model's ChangeBorderWeight.
                ModelInternal.ChangeBorderWeight(modifier);
            };
            borderLineTypeComboBox.Items.OnItemWasClicked += (long id) =>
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
            // Nothing is updated while the holder is hidden; the controls catch up only on the
            // next Refresh.
            if (!iGUIHelper.IsVisible(holder))
                return;

            // Each control falls back to item or value 0 when no model is set.
            textColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.TextColor : 0;
            textSizeInput.ValueSilent = ModelInternal != null ? ModelInternal.TextSize : 0;
            // Set on the radio group itself, whereas the combo boxes are set through their Items
            // list.
            textAlignmentGroup.SelectedItem = ModelInternal != null ? (int)ModelInternal.TextAlignment : 0;

            backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundColor : 0;
            backgroundOpacityComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundOpacity : 0;

            borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BorderColor : 0;
            borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;
            borderLineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BorderLineType : 0;

            // Background color has no visible effect at opacity None, so its combo box and label
            // are blocked; with no model nothing is blocked.
            bool blockBackgroundColor = ModelInternal != null && ModelInternal.BackgroundOpacity == OpacityTypeEnum.None;
            backgroundColorComboBox.Blocked = blockBackgroundColor;
            backgroundColorLabel.Blocked = blockBackgroundColor;

            // Line type None disables border color and weight but not the line type combo, so a
            // border can be switched back on.
            bool blockBorderWeight = ModelInternal != null && ModelInternal.BorderLineType == LineTypeEnum.None;
            borderWeightInput.Blocked = blockBorderWeight;
            borderWeightLabel.Blocked = blockBorderWeight;
            borderColorComboBox.Blocked = blockBorderWeight;
            borderColorLabel.Blocked = blockBorderWeight;
        }

        private ITextInspectorModel ModelInternal
        {
            get
            {
                return _model;
            }
            set
            {
                // Assigning the same instance returns early, so Refresh is never subscribed twice
                // to one model.
                if (_model == value)
                    return;

                // The old model is unsubscribed before the swap so it no longer drives this panel.
                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;
                _model = value;
                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }

        #region List of element's action

        /// <summary>
        /// Text color open: the size and alignment pairs go passive, and the background and border
        /// sections are covered by section2 and section3.
        /// </summary>
        private void BlockElementsExeptTextColor(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            textTopBorder.Passive = isBlocked;
            textSizeLabel.Passive = isBlocked;
            textSizeInput.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Text size open: the color and alignment pairs go passive, with section2 and section3
        /// blocked.
        /// </summary>
        private void BlockElementsExeptTextSizeInput(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            textTopBorder.Passive = isBlocked;
            textColorLabel.Passive = isBlocked;
            textColorComboBox.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Background color open: only the opacity pair in its section goes passive, while the text
        /// and border sections are covered by section1 and section3.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            backgroundTopBorder.Passive = isBlocked;
            backgroundOpacityComboBox.Passive = isBlocked;
            backgroundOpacityLabel.Passive = isBlocked;
            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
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
            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border color open: the weight and line type pairs go passive, and the text and
        /// background sections are covered by section1 and section2.
        /// </summary>
        private void BlockElementsExeptBorderColor(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border weight open: the color and line type pairs go passive, with section1 and section2
        /// blocked.
        /// </summary>
        private void BlockElementsExeptBorderWeight(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Border line type open: the color and weight pairs go passive, with section1 and section2
        /// blocked; the delete control is toggled as in every handler.
        /// </summary>
        private void BlockElementsExeptBorderLineType(Boolean isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
        }

        #endregion
    }
}
