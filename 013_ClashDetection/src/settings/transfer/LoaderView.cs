/*
 * Drives a small status panel that shows one of four states (hidden, loading, error, success) by
 * toggling optional container objects, and routes hotkeys to its buttons. Owners call SetHandlers
 * to wire retry, cancel and success callbacks, then call Hide, ShowLoading, ShowError or
 * ShowSuccess. Each of these sets the text and then calls SetState, the only place that changes
 * visibility and the animation. Consume matches input against the hotkey triggers registered by
 * SetHandlers, and Fill writes those triggers into the input log.
 */
using System.Collections.Generic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace settings.transfer
{
    /// <summary>
    /// Serializable so an owning MonoBehaviour can embed it as an inline field and assign its
    /// references in the inspector.
    /// </summary>
    [System.Serializable]
    public class LoaderView : IToggleConsumer
    {
        [Header("Blocks - optional - become active when specific state is set")]
        [SerializeField] private GameObject mainContainer;
        [SerializeField] private GameObject loadingContainer;
        [SerializeField] private GameObject errorContainer;
        [SerializeField] private GameObject successContainer;

        [Header("Content")]
        [SerializeField] private RawImageAnimation loadAnim;
        
        [SerializeField] private Button successBtn;
        [SerializeField] private Button cancelBtn;
        [SerializeField] private Button retryBtn;
        [SerializeField] private ZText errorText;
        [SerializeField] private ZText cancelBtnText;

        /// <summary>
        /// Counts as active when no main container is assigned, so input toggling treats a panel
        /// without one as always visible; otherwise it follows the main container's own active
        /// flag.
        /// </summary>
        public bool IsActive => !mainContainer || mainContainer.activeSelf;

        private enum State
        {
            Hidden,
            Loading,
            Error,
            Success,
        }

        /// <summary>
        /// Each button's listeners are replaced, not appended, so calling again drops earlier
        /// handlers. A null handler leaves that button with no listener and adds no hotkey for it.
        /// Retry and success both bind Return, and cancel binds Escape.
        /// </summary>
        public void SetHandlers(UnityAction retryHandler = null, UnityAction cancelHandler = null, UnityAction successHandler = null)
        {
            if (retryBtn)
            {
                retryBtn.onClick.RemoveAllListeners();
                if (retryHandler != null)
                {
                    retryBtn.onClick.AddListener(retryHandler);
                    triggers.Add(TriggerData.Generate(retryBtn, new HotKeyConfig(KeyCode.Return)));
                }
            }
            if (cancelBtn)
            {
                cancelBtn.onClick.RemoveAllListeners();
                if (cancelHandler != null)
                {
                    cancelBtn.onClick.AddListener(cancelHandler);
                    triggers.Add(TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)));
                }
            }
            if (successBtn)
            {
                successBtn.onClick.RemoveAllListeners();
                if (successHandler != null)
                {
                    successBtn.onClick.AddListener(successHandler);
                    triggers.Add(TriggerData.Generate(successBtn, new HotKeyConfig(KeyCode.Return)));
                }
            }
        }

        public void Hide()
        {
            errorText.text = string.Empty;
            SetState(State.Hidden);
        }

        public void ShowLoading()
        {
            errorText.text = UserText.LoadingTheListOfProjectText;
            SetState(State.Loading);
        }

        /// <summary>
        /// A null or empty cancel caption falls back to the standard Cancel text. Passing
        /// showRetryBtn false hides the retry button, and only ShowError changes that flag, so the
        /// setting lasts until the next ShowError call.
        /// </summary>
        public void ShowError(string errorCaption, bool showRetryBtn = true, string cancelBtnCaption = null)
        {
            if (string.IsNullOrEmpty(cancelBtnCaption))
                cancelBtnCaption = UserText.Cancel;
            if (retryBtn)
                retryBtn.gameObject.SetActive(showRetryBtn);
            if (cancelBtnText)
                cancelBtnText.text = cancelBtnCaption;
            errorText.text = errorCaption;
            SetState(State.Error);
        }

        public void ShowSuccess()
        {
            errorText.text = string.Empty;
            SetState(State.Success);
        }

        /// <summary>
        /// Each optional container is shown only for its own state, and the main container for
        /// every state except Hidden; unassigned references are skipped. The animation plays only
        /// while Loading, and every other state stops it.
        /// </summary>
        private void SetState(State state)
        {
            if (mainContainer)
            {
                mainContainer.SetActive(state != State.Hidden);
            }
            if (loadingContainer)
            {
                loadingContainer.SetActive(state == State.Loading);
            }
            if (errorContainer)
            {
                errorContainer.SetActive(state == State.Error);
            }
            if (successContainer)
            {
                successContainer.SetActive(state == State.Success);
            }

            if (loadAnim)
            {
                if (state == State.Loading)
                    loadAnim.Play();
                else
                    loadAnim.Stop();
            }
        }

        /// <summary>
        /// Hotkey triggers collected by SetHandlers and matched against incoming input in Consume.
        /// </summary>
        private List<TriggerData> triggers = new List<TriggerData>();
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }
        
        public void Fill(Input2Log log)
        {
            log.Add("LoaderView");
            TriggerData.Fill(log, triggers);
        }
    }
}
