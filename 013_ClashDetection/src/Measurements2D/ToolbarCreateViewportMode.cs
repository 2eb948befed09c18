/*
 * Drives the toolbar strip for naming a new viewport: Cancel and Done clicks become events, and
 * the typed name is read through EnteredName.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ToolbarCreateViewportMode : MonoBehaviour, IToolbarMode
    {
        [SerializeField]
        private GameObject ModeBody;
        [SerializeField]
        private Button ButtonCancel;
        [SerializeField] 
        private InputField InputFieldName;
        [SerializeField]
        private Button ButtonDone;
        
        
        public event Action OnButtonCancelClick;
        public event Action OnButtonDoneClick;

        public string EnteredName
        {
            get
            {
                if (String.IsNullOrWhiteSpace(InputFieldName.text) == true)
                {
                    // Blank or whitespace-only input falls back to the name Viewport.
                    return "Viewport";
                }
                return InputFieldName.text;
            }
        }

        
        private void Awake()
        {
            ButtonCancel.onClick.AddListener(() =>
            {
                OnButtonCancelClick?.Invoke();
            });
            
            ButtonDone.onClick.AddListener(() =>
            {
                OnButtonDoneClick?.Invoke();
            });
            
            // Done starts disabled and is enabled only through SetCanBeDone.
            ButtonDone.interactable = false;
        }
        
        
        public void SetIsVisible(bool value)
        {
            ModeBody.SetActive(value);
            // The name field is cleared on both show and hide, so each session starts empty.
            InputFieldName.text = string.Empty;
        }


        public void SetIsInputFieldVisible(bool value)
        {
            InputFieldName.gameObject.SetActive(value);
        }


        /// <summary>
        /// Holds the last value from SetCanBeDone; RefreshButtonDoneInteractable copies it onto the
        /// Done button.
        /// </summary>
        private bool canBeDone;
        public void SetCanBeDone(bool value)
        {
            canBeDone = value;
            RefreshButtonDoneInteractable();
        }
        private void RefreshButtonDoneInteractable()
        {
            ButtonDone.interactable = canBeDone;
        }
    }
}
