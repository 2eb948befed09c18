/*
 * Binds a pen shape's inspector panel to an MPPenInspectorModel. Awake wires the border color
 * combo box and the weight slider to write into the model, and the model's OnModelWasChanged event
 * calls Refresh to copy the title, values and blocking state back. While either control is open,
 * its block method makes the title, the other border control and the delete control passive.
 */
using System.Collections.Generic;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

namespace markup
{
    [RequireComponent(typeof(Area))]
    public class PenInspector : BaseInspector
    {
        /// <summary>
        /// Current model or null; it is set only through ModelInternal so the Refresh subscription
        /// follows it.
        /// </summary>
        private MPPenInspectorModel _model;
        
        [SerializeField]
        private ComboBox borderColorComboBox;
        
        [SerializeField]
        private FloatInputWithSlider borderWeightInput;
        
        [SerializeField]
        private Element panelTitle;
        
        [SerializeField]
        private Element borderTopBorder;
        
        [SerializeField]
        private Element borderColorLabel;
        
        [SerializeField]
        private Element borderWeightLabel;
        
        [SerializeField]
        private Element borderSectionBlocker;
        
        public override IInspectorModel Model 
        {
            get { return _model; }
            // A model of another type is cast to null, which detaches the previous model.
            set { ModelInternal = value as MPPenInspectorModel; }
        }

        private MPPenInspectorModel ModelInternal
        {
            get { return _model; }
            set
            {
                // Same reference returns early so Refresh is not subscribed twice; the old model
                // is unsubscribed before the new one is attached.
                if (_model == value) return;

                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }
        
        override public List<iGUIElement> GetComboboxes()
        {
            var items = new List<ComboBox> {
                borderColorComboBox,
            };

            return items.ConvertAll<iGUIElement>(c=>c.Items.GetComponent<iGUIElement>());
        }
        
        protected override void Awake()
        {
            base.Awake();
            
            borderSectionBlocker.clickCallback += () => { };

            borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
            borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
            
            // The item id is cast straight to ColorTypeEnum, so the item order must match the enum
            // values; -1 means no item and is ignored.
            borderColorComboBox.Items.OnSelectedItemWasChanged += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                
                ModelInternal.BorderColor = (ColorTypeEnum)id;
            };

            borderWeightInput.OnValueWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                // Truncates toward zero, so 3.9 gives weight 3.
                ModelInternal.BorderWeight = (int)xValue;
            };

            borderWeightInput.OnValueModifierWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.ChangeBorderWeight(xValue);
            };
        }
        
        protected virtual void Start()
        {
            Refresh();
        }

        protected override void Refresh()
        {
            // Nothing is updated while the holder is hidden.
            if (!iGUIHelper.IsVisible(holder))
            {
                return;
            }
            
            // Without a model or shape name the title is empty.
            panelTitle.label.text = ModelInternal?.ShapeName ?? "";
            
            borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BorderColor : 0;
            borderWeightInput.ValueSilent = ModelInternal != null ? (float) ModelInternal.BorderWeight : 0;
            
            // Border controls are blocked only when a model exists and its line type is None; with
            // no model they stay usable.
            var blockBorerSection = ModelInternal != null && ModelInternal.BorderLineType == LineTypeEnum.None;

            borderWeightInput.Blocked = blockBorerSection;
            borderWeightLabel.Blocked = blockBorerSection;
            borderColorComboBox.Blocked = blockBorerSection;
            borderColorLabel.Blocked = blockBorerSection;
        }
        
        /// <summary>
        /// Called with true while the color list is open and false when it closes; the section
        /// blocker is not used here and scrolling is not locked.
        /// </summary>
        private void BlockElementsExeptBorderColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            
            ToogleDeletePassive(isBlocked);
        }
        
        private void BlockElementsExeptBorderWeight(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            
            ToogleDeletePassive(isBlocked);
        }
    }
}
