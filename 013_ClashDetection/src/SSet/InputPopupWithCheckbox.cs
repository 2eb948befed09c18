/*
 * Runs a reusable modal text-input popup that shows either a checkbox row or an info line beneath
 * the name field. Both Open methods set the captions and store the callbacks, then call Open,
 * which resets the name and the checkbox before showing the canvas and focusing the field a frame
 * later. Two evented properties hold the state: one for visibility, which drives the canvas, and
 * one for the checkbox, which drives the toggle's visual. OK and the Return hotkey report the
 * trimmed name and the checkbox value. Cancel and Escape run the cancel callback, and both paths
 * then hide the popup.
 */
using input2;
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;
using System.Collections.Generic;
using System.Collections;

namespace SSet
{
    public class InputPopupWithCheckbox : MonoBehaviour, IInteractableConsumer
    {
        public bool IsActive => isVisibleProp.Value;
        public event Action OnInteracted;


        [SerializeField] Canvas canvas;
        [SerializeField] Text textTitle;
        [SerializeField] Text textInputFieldName;
        [SerializeField] InputField inputFieldName;
        [SerializeField] ShareFolderToggle checkboxToggle;
        [SerializeField] Text textCheckbox;
        [SerializeField] Text textInfo;
        [SerializeField] GameObject objectInfo;
        [SerializeField] Button buttonOK;
        [SerializeField] Button buttonCancel;

        [SerializeField] GUIGesturesHandler5 gestureBlocker;


        /// <summary>
        /// Holds the checkbox value. The toggle's visual follows it through the handler set in
        /// Awake, and OK reports it.
        /// </summary>
        EventedProperty<bool> checkboxStateProperty;
        EventedProperty<bool> isVisibleProp;

        Action<string, bool> onOK;
        Action onCancel;

        List<TriggerData> triggers;


        /// <summary>
        /// Open resets the checkbox to false, so the requested state is applied only after Open; in
        /// the reverse order the checkbox would always start unchecked.
        /// </summary>
        public void OpenWithCheckbox(string titleCaption, string inputFieldName, string checkboxCaption, bool checkboxState, Action<string, bool> okCallback, Action cancelCallback = null)
        {
            textTitle.text = titleCaption;
            // Here inputFieldName is the string parameter, which shadows the InputField field, so
            // this sets the label caption.
            textInputFieldName.text = inputFieldName;
            textCheckbox.text = checkboxCaption;
            checkboxToggle.SetIsActive(true);
            objectInfo.SetActive(false);

            onOK = okCallback;
            onCancel = cancelCallback;

            Open();

            checkboxStateProperty.Value = checkboxState;
        }
        /// <summary>
        /// Info mode hides the checkbox row and forces its value to false, so OK always reports
        /// false in this mode.
        /// </summary>
        public void OpenWithInfo(string titleCaption, string inputFieldName, string infoCaption, Action<string, bool> okCallback, Action cancelCallback = null)
        {
            textTitle.text = titleCaption;
            textInputFieldName.text = inputFieldName;
            checkboxToggle.SetIsActive(false);
            objectInfo.SetActive(true);
            textInfo.text = infoCaption;

            onOK = okCallback;
            onCancel = cancelCallback;

            Open();

            checkboxStateProperty.Value = false;
        }


        public IGestureHandler GetBlocker()
        {
            return gestureBlocker;
        }


        void Awake()
        {
            // Both properties are created here, so the Open methods depend on Awake having run
            // first.
            isVisibleProp = new EventedProperty<bool>(false);

            isVisibleProp.SetHandlerAndRefresh(value =>
            {
                canvas.enabled = value;
            });


            // A click does not set the toggle directly. It flips the property, whose handler then
            // pushes the new value back to the toggle.
            checkboxToggle.ToggleController.clickCallback += ToggleController_clickCallback;

            checkboxStateProperty = new EventedProperty<bool>(false);

            checkboxStateProperty.SetHandlerAndRefresh(value =>
            {
                checkboxToggle.SetIsOn(value);
            });


            buttonOK.onClick.AddListener(ButtonOK_ClickHandler);
            buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

            inputFieldName.onValueChanged.AddListener(InputFieldName_ChangeValueHandler);

            iGUIHelper.RegisterUI5Msg(isVisibleProp);

            InitHotkeys();

            // OK starts disabled and becomes usable once the name holds non-whitespace text.
            buttonOK.interactable = false;


            Panels3D.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true);
            Panels3D.Instance.AddKeyConsumer(this);
        }


        void InputFieldName_ChangeValueHandler(string value)
        {
            bool empty = string.IsNullOrWhiteSpace(value);
            buttonOK.interactable = !empty;
        }


        void ButtonOK_ClickHandler()
        {
            // The trimmed name and the current checkbox value go to the callback before the popup
            // hides.
            onOK?.Invoke(inputFieldName.text.Trim(), checkboxStateProperty.Value);
            
            Close();
        }
        void ButtonCancel_ClickHandler()
        {
            onCancel?.Invoke();

            Close();
        }


        /// <summary>
        /// Resets both inputs before showing, then starts the one-frame delay so the field is
        /// activated after the layout refresh.
        /// </summary>
        void Open()
        {
            checkboxStateProperty.Value = false;
            inputFieldName.text = string.Empty;

            OnInteracted?.Invoke();
            SetIsVisible(true);

            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);

            FocusInputFieldAfterLayoutRefreshing();
        }
        void FocusInputFieldAfterLayoutRefreshing()
        {
            StartCoroutine(FocusInputFieldAfterLayoutRefreshingCrt());
        }
        IEnumerator FocusInputFieldAfterLayoutRefreshingCrt()
        {
            yield return null; //wait for layout refreshing
            inputFieldName.ActivateInputField();
        }
        void Close()
        {
            SetIsVisible(false);
        }
        void SetIsVisible(bool value)
        {
            isVisibleProp.Value = value;
        }
        void ToggleController_clickCallback()
        {
            checkboxStateProperty.Value = !checkboxStateProperty.Value;
        }


        /// <summary>
        /// The hotkeys are generated from the buttons themselves: Return maps to OK and Escape to
        /// Cancel.
        /// </summary>
        void InitHotkeys()
        {
            triggers = new List<TriggerData>();

            triggers.Add(TriggerData.Generate(buttonOK, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            triggers.Add(TriggerData.Generate(buttonCancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        }


        public void Consume(IReusableData inputData)
        {
            // Matching triggers fire, then the input is marked fully consumed in every case.
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }
        public void Fill(Input2Log log)
        {
            log.Add("CreateNewFolderPopup");
        }


        /// <summary>
        /// Serializable so the inspector can fill both references. It groups the checkbox row's
        /// root object with its toggle controller.
        /// </summary>
        [Serializable]
        class ShareFolderToggle
        {
            public GameObject MainObject;
            public ButtonToggle5 ToggleController;

            public void SetIsActive(bool value)
            {
                MainObject.SetActive(value);
            }
            public void SetIsOn(bool value)
            {
                ToggleController.SetState(value);
            }
        }
    }
}
