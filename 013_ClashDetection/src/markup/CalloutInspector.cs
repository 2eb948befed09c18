/*
 * Binds a callout's inspector panel to an ICalloutInspectorModel in both directions. Handlers
 * wired in Awake write each control's choice into the model, and the model's OnModelWasChanged
 * event calls Refresh, which copies the model's values back into the controls. When a combo box
 * expands or a slider unfolds, its block method does three things: it makes the other controls of
 * its own section passive, enables the blockers over the other three sections and locks scrolling.
 * Show and resolution changes fit the container's height to the available space, capped by
 * nativeHeight plus the bottom margin, and tell the reparenters about the new size.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

namespace markup
{
    /// <summary>
    /// RequireComponent makes Unity add an Area component when this one is added to an object that
    /// has none.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public class CalloutInspector : BaseInspector
    {
        /// <summary>
        /// Current model or null; it is changed only through ModelInternal, so the Refresh
        /// subscription always follows it.
        /// </summary>
        private ICalloutInspectorModel _model;
        
        /// <summary>
        /// Each reparenter gets HandleParentResized whenever RefreshSize actually changes the
        /// container height; either array may be null.
        /// </summary>
        [SerializeField]
        private ComboBoxReparenter[] boxReparenters;
        
        [SerializeField]
        private UnfoldingSliderReparenter[] sliderReparenters;
        
        /// <summary>
        /// Panel whose height RefreshSize sets; its baseRect height is taken as the space
        /// available.
        /// </summary>
        [SerializeField] 
        private iGUIContainer container;
        
        /// <summary>
        /// Its margins come from RefreshOffset, and its bottom margin is added to nativeHeight when
        /// RefreshSize caps the height.
        /// </summary>
        [SerializeField] 
        private iGUIContainer scrollContainer;
        
        /// <summary>
        /// Locked by every block method while a combo box or slider is open, and unlocked when it
        /// closes.
        /// </summary>
        [SerializeField] 
        private ui.iGUIScrollViewExtented scrollView;
        
        [SerializeField] 
        private ui.common.ComboBox textColorComboBox;

        [SerializeField] 
        private FloatInputWithSlider textSizeInput;
        
        [SerializeField] 
        private RadioGroup textAlignmentGroup;
        
        [SerializeField] 
        private ui.common.ComboBox backgroundColorComboBox;

        [SerializeField] 
        private ui.common.ComboBox backgroundOpacityComboBox;
        
        [SerializeField] 
        private ui.common.Element lineBorderLabel;
        
        [SerializeField] 
        private ComplexToggle lineBorderToggle;
        
        [SerializeField] 
        private ui.common.ComboBox lineColorComboBox;
        
        [SerializeField] 
        private FloatInputWithSlider lineWeightInput;
        
        [SerializeField] 
        private ui.common.ComboBox lineTypeComboBox;
        
        [SerializeField] 
        private ui.common.ComboBox endArrowheadTypeComboBox;

        [SerializeField] 
        private FloatInputWithSlider arrowheadSizeInput;
        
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
        private Element lineTopBorder;
        
        [SerializeField] 
        private Element lineColorLabel;
        
        [SerializeField] 
        private Element lineWeightLabel;
        
        [SerializeField] 
        private Element lineTypeLabel;
        
        [SerializeField] 
        private Element arrowheadTopBorder;
        
        [SerializeField] 
        private Element arrowheadSizeLabel;
        
        [SerializeField] 
        private Element endArrowheadTypeLabel;
        
        
        /// <summary>
        /// Overlays over the four sections; each block method enables the three that don't hold its
        /// own control. From those calls, section 1 holds background, 2 line, 3 arrowhead and 4
        /// text settings.
        /// </summary>
        [SerializeField] 
        private Element section1Blocker;
        
        [SerializeField] 
        private Element section2Blocker;
        
        [SerializeField] 
        private Element section3Blocker;
        
        [SerializeField] 
        private Element section4Blocker;

        /// <summary>
        /// Height of the content in pixels; RefreshSize never makes the container taller than this
        /// plus the scroll container's bottom margin.
        /// </summary>
        [SerializeField]
        private float nativeHeight = 702;
        
        /// <summary>
        /// The setter casts with "as", so a model of another type becomes null: the old model is
        /// detached and the next Refresh shows default values.
        /// </summary>
        public override IInspectorModel Model 
        {
            get { return _model; }
            set { ModelInternal = value as ICalloutInspectorModel; }
        }

        private ICalloutInspectorModel ModelInternal
        {
            get { return _model; }
            // Returning early on the same reference keeps Refresh from being subscribed twice. The
            // old model is unsubscribed first so only the current one triggers Refresh. The setter
            // does not refresh by itself; the controls change only when Refresh next runs.
            set
            {
                if (_model == value) return;

                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }

        /// <summary>
        /// Returns the item list element of each of the six combo boxes, in the order listed, not
        /// the combo boxes themselves.
        /// </summary>
        override public List<iGUIElement> GetComboboxes()
        {
            var items = new List<ComboBox> {
                textColorComboBox,
                backgroundColorComboBox,
                backgroundOpacityComboBox,
                lineColorComboBox,
                lineTypeComboBox,
                endArrowheadTypeComboBox,
            };

            return items.ConvertAll<iGUIElement>(c=>c.Items.GetComponent<iGUIElement>());
        }
        protected override void Awake()
        {
            base.Awake();
            
            // Each blocker gets a do-nothing click handler, so a click on an enabled blocker runs
            // no action.
            section1Blocker.clickCallback += () => { };
            section2Blocker.clickCallback += () => { };
            section3Blocker.clickCallback += () => { };
            section4Blocker.clickCallback += () => { };
            
            // Expanding or collapsing calls the matching block method with true or false.
            textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
            textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
            backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
            backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
            
            
            
            // The item id is cast straight to the enum, so the item order of each combo box must
            // match its enum's numeric values, and Refresh uses the same mapping in reverse. An id
            // of -1 is ignored as no item.
            textColorComboBox.Items.OnItemWasClicked += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                ModelInternal.TextColor = (ColorTypeEnum)id;
            };

            // The cast truncates toward zero, so a value of 12.7 sets size 12.
            textSizeInput.OnValueWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.TextSize = (int)xValue;
            };

            // The raw float goes to the model's ChangeTextSize, which decides how much the size
            // moves.
            textSizeInput.OnValueModifierWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.ChangeTextSize(xValue);
            };
            
            textAlignmentGroup.OnItemWasClicked += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                ModelInternal.TextAlignment = (TextAlignmentEnum)id;
            };
            
            backgroundColorComboBox.Items.OnItemWasClicked += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                ModelInternal.BackgroundColor = (ColorTypeEnum)id;
            };
            
            backgroundOpacityComboBox.Items.OnItemWasClicked += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                ModelInternal.BackgroundOpacity = (OpacityTypeEnum)id;
            };
           
            lineColorComboBox.OnExpandedChanged += BlockElementsExeptLineColor;
            lineWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptLineWeight;
            lineTypeComboBox.OnExpandedChanged += BlockElementsExeptLineType;
            endArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptEndArrowheadType;
            arrowheadSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptArrowheadSize;
            
            // The model receives the opposite of the toggle's On state, read inside the click
            // callback.
            lineBorderToggle.clickCallback += e =>
            {
                if(ModelInternal == null) return;
                ModelInternal.HasCalloutBorder = !lineBorderToggle.On;
            };
            
            // Line color, line type and arrowhead type react to OnSelectedItemWasChanged rather
            // than to clicks; the -1 and ordering rules are the same.
            lineColorComboBox.Items.OnSelectedItemWasChanged += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;

                ModelInternal.LineColor = (ColorTypeEnum)id;
            };
            
            lineWeightInput.OnValueWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.LineWeight = (int)xValue;
            };
            
            lineWeightInput.OnValueModifierWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.ChangeLineWeight(xValue);
            };
            
            lineTypeComboBox.Items.OnSelectedItemWasChanged += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                
                ModelInternal.LineType = (LineTypeEnum)id;
            };

            endArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += id =>
            {
                if(ModelInternal == null) return;
                if(id == -1) return;
                
                
                ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)id;
            };
            
            arrowheadSizeInput.OnValueWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.ArrowheadSize = (int)xValue;
            };
            arrowheadSizeInput.OnValueModifierWasChandged += xValue =>
            {
                if(ModelInternal == null) return;
                ModelInternal.ChangeArrowheadSize(xValue);
            };
            
            // The arrowhead size value is formatted through PercentFormatter.
            arrowheadSizeInput.FormatProvider = new PercentFormatter();

            // A screen resolution change changes the available height, so the size is computed
            // again.
            Events.Subscribe<ResolutionChange>(e =>
            {
                RefreshSize();
            });
        }

        protected virtual void Start()
        {
            // First fill of the controls once the object starts.
            Refresh();
        }

        protected override void Refresh()
        {
            // While the holder is hidden nothing is updated, so model changes made meanwhile show
            // only at the next Refresh.
            if (!iGUIHelper.IsVisible(holder))
            {
                return;
            }
            
            RefreshText();
            
            RefreshArrowHead();

        }
        public override void Show(IInspectorModel model, bool dummyInspector)
        {
            // RefreshOffset must run before RefreshSize, because RefreshSize reads the bottom
            // margin that RefreshOffset just set.
            base.Show(model, dummyInspector);
            
            RefreshOffset(dummyInspector);
            
            RefreshSize();
        }

        private void RefreshOffset(bool isDummyInspector)
        {
            // Top margin is always 48; the bottom margin is 48 unless this is a dummy inspector,
            // then 0.
            var bottomOffset = isDummyInspector ? 0 : 48;
            var margins = new RectOffset(0, 0, 48, bottomOffset);

            scrollContainer.setMargin(margins);
        }

        /// <summary>
        /// Example with nativeHeight 702 and bottom margin 48: the cap is 750. An available height
        /// of 900 gives 750, and 600 gives 600. For a dummy inspector the cap is 702.
        /// </summary>
        private void RefreshSize()
        {
            var availableHeght = container.baseRect.height;
            var maxPossibleHeight = nativeHeight + scrollContainer.margin.bottom;
            var newHeight = availableHeght > maxPossibleHeight ? maxPossibleHeight : availableHeght;
            
            // Resizing and notifying reparenters happen only when the height really changes, so
            // repeated calls with the same space do no work.
            if (!Mathf.Approximately(container.rect.height, newHeight))
            {
                container.setHeight(newHeight);

                if (boxReparenters != null)
                {
                    foreach (var c in boxReparenters)
                    {
                        c.HandleParentResized();
                    }
                }
                
                if (sliderReparenters != null)
                {
                    foreach (var c in sliderReparenters)
                    {
                        c.HandleParentResized();
                    }
                }
            }
        }

        private void RefreshText()
        {
            // With no model every control falls back to index or value 0.
            textColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.TextColor : 0;
            textSizeInput.ValueSilent = ModelInternal != null ? (float) ModelInternal.TextSize : 0;
            textAlignmentGroup.SelectedItem = ModelInternal != null ? (int) ModelInternal.TextAlignment : 0;
            backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BackgroundColor : 0;
            backgroundOpacityComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BackgroundOpacity : 0;
        }

        private void RefreshArrowHead()
        {
            lineColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.LineColor : 0;
            lineWeightInput.ValueSilent = ModelInternal != null ? (float) ModelInternal.LineWeight : 0;
            lineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.LineType : 0;
            endArrowheadTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.EndArrowheadType : 0;
            // The size is rounded up, so 2.3 would be shown as 3.
            arrowheadSizeInput.ValueSilent = ModelInternal != null ? Mathf.CeilToInt((float)ModelInternal.ArrowheadSize) : 0;
            // With no model the border toggle is shown off.
            lineBorderToggle.SetState(ModelInternal != null ? ModelInternal.HasCalloutBorder : false);
        }
        
        /// <summary>
        /// Runs with true while the line color list is open and false when it closes. The other
        /// line controls, including the border toggle, go passive; the blockers over background,
        /// arrowhead and text sections are enabled; the delete control goes passive; scrolling is
        /// locked.
        /// </summary>
        private void BlockElementsExeptLineColor(bool isBlocked)
        {
            lineBorderLabel.Passive = isBlocked;
            lineBorderToggle.container.passive = isBlocked;
            
            lineTopBorder.Passive = isBlocked;
            lineWeightLabel.Passive = isBlocked;
            lineWeightInput.Passive = isBlocked;
            lineTypeLabel.Passive = isBlocked;
            lineTypeComboBox.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Same pattern for the open line weight slider; the line color and line type controls go
        /// passive.
        /// </summary>
        private void BlockElementsExeptLineWeight(bool isBlocked)
        {
            lineTopBorder.Passive = isBlocked;
            lineColorLabel.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineTypeLabel.Passive = isBlocked;
            lineTypeComboBox.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Same pattern for the open line type list; the color and weight controls of the line
        /// section go passive.
        /// </summary>
        private void BlockElementsExeptLineType(bool isBlocked)
        {
            lineTopBorder.Passive = isBlocked;
            lineColorLabel.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineWeightLabel.Passive = isBlocked;
            lineWeightInput.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Arrowhead type list open: the arrowhead size controls go passive, and the background,
        /// line and text sections are blocked.
        /// </summary>
        private void BlockElementsExeptEndArrowheadType(bool isBlocked)
        {
            arrowheadTopBorder.Passive = isBlocked;
            arrowheadSizeLabel.Passive = isBlocked;
            arrowheadSizeInput.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Arrowhead size slider open: the arrowhead type controls go passive, and the other three
        /// sections are blocked.
        /// </summary>
        private void BlockElementsExeptArrowheadSize(bool isBlocked)
        {
            arrowheadTopBorder.Passive = isBlocked;
            endArrowheadTypeLabel.Passive = isBlocked;
            endArrowheadTypeComboBox.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
            
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Text color list open: size and alignment controls go passive, and the background, line
        /// and arrowhead sections are blocked.
        /// </summary>
        private void BlockElementsExeptTextColor(bool isBlocked)
        {
            textTopBorder.Passive = isBlocked;
            textSizeLabel.Passive = isBlocked;
            textSizeInput.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;
            
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            ToogleDeletePassive(isBlocked);
            
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Text size slider open: color and alignment controls go passive, and the other three
        /// sections are blocked.
        /// </summary>
        private void BlockElementsExeptTextSizeInput(bool isBlocked)
        {
            textTopBorder.Passive = isBlocked;
            textColorLabel.Passive = isBlocked;
            textColorComboBox.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;
                
            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Background color list open: opacity controls go passive, and the line, arrowhead and
        /// text sections are blocked.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(bool isBlocked)
        {
            backgroundTopBorder.Passive = isBlocked;
            backgroundOpacityComboBox.Passive = isBlocked;
            backgroundOpacityLabel.Passive = isBlocked;
            
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            
            scrollView.isLocked = isBlocked;
        }
        
        /// <summary>
        /// Background opacity list open: color controls go passive, and the other three sections
        /// are blocked.
        /// </summary>
        private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
        {
            backgroundTopBorder.Passive = isBlocked;
            backgroundColorComboBox.Passive = isBlocked;
            backgroundColorLabel.Passive = isBlocked;
            
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            
            scrollView.isLocked = isBlocked;
        }
    }
}
