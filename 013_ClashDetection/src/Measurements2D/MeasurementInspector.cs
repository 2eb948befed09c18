/*
 * Shows and edits the display options of one measurement shape: its label toggles, its colour and
 * its deletion. OpenWithShape hides every toggle, binds the shape and shows the panel. Callers
 * then reveal the toggles that apply through the Enable methods, which must run after
 * OpenWithShape or it hides them again. Toggle clicks flip their state, the IsOn changes are
 * relayed through the public events, and each edit ends with the shape's SaveProps. Closing and
 * deleting only raise events; the panel neither hides itself nor removes the shape.
 */
using System;
using System.Collections.Generic;
using input2;
using markup;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace Measurements2D
{
    public class MeasurementInspector : MonoBehaviour, IToggleConsumer
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Text nameCaption;
        [SerializeField] private Button buttonClose;
        public ToggleButton6 toggleSegmentsLength;
        public ToggleButton6 toggleTotalLength;
        public ToggleButton6 toggleDrawLabelsInsideShape;
        [SerializeField] private GameObject toggleContainer;
        [SerializeField] private Button buttonOpenColorDropdown;
        [SerializeField] private SelectColorDropdown selectColorDropdown;
        [SerializeField] private Image selectColorBackground;
        [SerializeField] private GameObject deleteContainer;
        [SerializeField] private Button buttonDelete;
        /// <summary>
        /// This is the shape bound to the panel. The click and colour handlers read it without a
        /// null check, so OpenWithShape must run first.
        /// </summary>
        private MPMeasurement editedShape;
        private List<TriggerData> triggers = new List<TriggerData>();
        public event Action OnCloseClicked;
        public event Action OnDeleteClicked;
        public event Action<bool> OnToggleDrawLabelInsideShapeChangeValue;
        public event Action<bool> OnToggleTotalLengthChangeValue;
        public event Action<bool> OnToggleSegmentsLengthChangeValue;

        /// <summary>
        /// Input is consumed only while the canvas is shown.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return canvas.enabled;
            }
        }
        
        private void Awake()
        {
            buttonClose.onClick.AddListener(() => OnCloseClicked?.Invoke());
            
            // The click listener only flips the toggle; other code learns the new value through
            // the IsOn relay on the next line.
            toggleSegmentsLength.OnClick.AddListener(this.OnToggleSegmentsLength_ClickHandler);
            toggleSegmentsLength.IsOn.OnChanged += value => this.OnToggleSegmentsLengthChangeValue?.Invoke(value);
            
            toggleTotalLength.OnClick.AddListener(this.OnToggleTotalLength_ClickHandler);
            toggleTotalLength.IsOn.OnChanged += value => this.OnToggleTotalLengthChangeValue?.Invoke(value);
            
            toggleDrawLabelsInsideShape.OnClick.AddListener(this.OnToggleDrawLabelInsideShape_ClickHandler);
            toggleDrawLabelsInsideShape.IsOn.OnChanged += value => this.OnToggleDrawLabelInsideShapeChangeValue?.Invoke(value);
        
            selectColorDropdown.OnColorSelect += this.OnSelectColor_Handler;
            
            buttonDelete.onClick.AddListener(this.RemoveSelectedMP_Handler);
            // Setting Expanded opens the dropdown, which closes itself when a colour is picked.
            buttonOpenColorDropdown.onClick.AddListener(() => selectColorDropdown.Expanded = true);
            
            InitHotkeys();
        }
        
        public void EnableToggleDrawLabelInsideShape(bool value)
        {
            // Each Enable method also turns on the shared container, because OpenWithShape
            // switched it off along with every toggle.
            toggleDrawLabelsInsideShape.gameObject.SetActive(true);
            toggleContainer.SetActive(true);
            toggleDrawLabelsInsideShape.SetState(value);
        }
        
        public void EnableToggleTotalLength(bool value)
        {
            toggleTotalLength.gameObject.SetActive(true);
            toggleContainer.SetActive(true);
            toggleTotalLength.SetState(value);
        }
        
        public void EnableToggleSegmentsLength(bool value)
        {
            toggleSegmentsLength.gameObject.SetActive(true);
            toggleContainer.SetActive(true);
            toggleSegmentsLength.SetState(value);
        }

        public void OpenWithShape(MPMeasurement shape, bool canDelete)
        {
            // Everything starts hidden, so a shape shows only the toggles its caller enables
            // afterwards.
            toggleContainer.SetActive(false);
            toggleDrawLabelsInsideShape.gameObject.SetActive(false);
            toggleSegmentsLength.gameObject.SetActive(false);
            toggleTotalLength.gameObject.SetActive(false);
            SetEditedShape(shape);
            selectColorBackground.color = ColorsDef.ConvertToColor(shape.eStrokeColor);
            nameCaption.text = shape.Name;
            SetIsVisible(true);
            deleteContainer.SetActive(canDelete);
            // SaveProps runs when the panel opens as well as after each edit.
            shape.SaveProps();
        }
        
        private void SetEditedShape(MPMeasurement shape)
        {
            // The previous shape is unsubscribed first, so only the bound shape stays connected to
            // the panel.
            if (editedShape != null)
            {
                editedShape.UnsubscribeFromInspector(this);
            }
            
            editedShape = shape;

            if (editedShape != null)
            {
                editedShape.SubsctibeToInspector(this);
            }
        }
        
        public void SetName(string value)
        {
            nameCaption.text = value;
        }

        public void SetIsVisible(bool value)
        {
            // Nothing happens when the state is unchanged, and the pixel-perfect refresh runs only
            // when the panel is shown.
            if (canvas.enabled != value)
            {
                canvas.enabled = value;
                if (value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
                }
            }
        }
        
        private void OnToggleDrawLabelInsideShape_ClickHandler()
        {
            bool value = this.toggleDrawLabelsInsideShape.IsOn.Value;
            // This flips the toggle by hand and then saves the shape's properties.
            this.toggleDrawLabelsInsideShape.SetState(!value);
            this.editedShape.SaveProps();
        }
        
        private void OnToggleSegmentsLength_ClickHandler()
        {
            bool value = this.toggleSegmentsLength.IsOn.Value;
            this.toggleSegmentsLength.SetState(!value);
            this.editedShape.SaveProps();
        }

        private void OnToggleTotalLength_ClickHandler()
        {
            bool value = this.toggleTotalLength.IsOn.Value;
            this.toggleTotalLength.SetState(!value);
            this.editedShape.SaveProps();
        }
        
        private void OnSelectColor_Handler(ColorTypeEnum color)
        {
            // One colour choice sets stroke, text and fill together, and the swatch follows it.
            editedShape.eStrokeColor = color;
            editedShape.eTextColor = color;
            editedShape.eFillColor = color;
            selectColorBackground.color = ColorsDef.ConvertToColor(color);
            editedShape.SaveProps();
        }

        private void InitHotkeys()
        {
            // The Delete key shares the delete button's handler.
            this.triggers = new List<TriggerData>
            {
                new TriggerData(
                    "Remove selected MP", 
                    this.RemoveSelectedMP_Handler, 
                    KeyCode.Delete
                )
            };
        }
        
        private void RemoveSelectedMP_Handler()
        {
            // With no bound shape, neither the button nor the Delete key raises OnDeleteClicked.
            if (editedShape != null)
            {
                OnDeleteClicked?.Invoke();
            }
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, this.triggers);
        }
        
        /// <summary>
        /// This adds nothing to the input log.
        /// </summary>
        public void Fill(Input2Log log)
        {
        }
    }
}
