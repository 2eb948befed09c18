/*
 * Footer control for loading more items, with three looks: clickable normal, clickable with an
 * error caption, and a loading animation with the button hidden. Clicks on the button are
 * re-raised as OnClicked. Hide turns all three parts off.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class LoadMoreComponent : MonoBehaviour
    {
        [SerializeField] private Button clickArea;
        [SerializeField] private GameObject loadingAnimation;
        [SerializeField] private Text errorCaption;
        [SerializeField] private GameObject errorContent;
        
        public event Action OnClicked;
        
        private void Awake()
        {
            // The listener is attached in Awake. The null-conditional invoke skips the call while
            // nobody has subscribed to OnClicked.
            clickArea.onClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });
        }
        
        public void SetErrorState(string errorCaption)
        {
            // The button stays visible in the error state, so the user can click it again from the
            // error.
            clickArea.gameObject.SetActive(true);
            this.errorCaption.text = errorCaption;
            errorContent.SetActive(true);
            loadingAnimation.SetActive(false);
        }

        public void SetNormalState()
        {
            clickArea.gameObject.SetActive(true);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(false);
        }

        public void SetLoadingState()
        {
            // With the button hidden, OnClicked cannot be raised until another state method shows
            // it again.
            clickArea.gameObject.SetActive(false);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(true);
        }

        public void Hide()
        {
            clickArea.gameObject.SetActive(false);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(false);
        }
    }
}
