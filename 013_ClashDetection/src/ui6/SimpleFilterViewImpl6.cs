using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class SimpleFilterViewImpl6 : MonoBehaviour, FilterView
    {
        [SerializeField]
        private InputField inputField;


        [SerializeField]
        private Button clearButton;


        public bool WasCanceledByUnity
        {
            get { return inputField.wasCanceled; }
        }

        public bool IsFocused
        {
            get { return inputField.isFocused; }
        }

        public string Value
        {
            get { return inputField.text; }
            set
            {
                if (value != inputField.text)
                {
                    inputField.text = value;
                }
            }
        }

        public string ValueSilent
        {
            get { return Value; }
            set
            {
                if (value != inputField.text)
                {
                    inputField.SetTextWithoutNotify(value);
                }
            }
        }

        public bool Interactable
        {
            get { return inputField.interactable; }
            set { inputField.interactable = clearButton.interactable = value; }
        }

        public event Action OnFilterValueChanged;
        public event Action OnFilterValueCleared;

        public void Focus()
        {
            inputField.ActivateInputField();
        }

        void Start()
        {
            inputField.onValueChanged.AddListener(HandleInputValueChanged);
            clearButton.onClick.AddListener(HandleClearButtonClick);
        }

        void HandleClearButtonClick()
        {
            inputField.text = string.Empty;

            if(OnFilterValueCleared != null)
            {
                OnFilterValueCleared();
            }
        }

        void HandleInputValueChanged(string value)
        {
            clearButton.interactable = string.IsNullOrEmpty(value) == false;

            if(OnFilterValueChanged != null)
            {
                OnFilterValueChanged();
            }
            
        }
    }
}
