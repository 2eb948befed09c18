/*
 * Wraps the text field where invitee addresses are typed and turns keys and clicks into commit and
 * remove requests for its owner. On desktop, OnUpdateSelected drains the frame's pending events,
 * runs key-downs through KeyPressed and hands back the ones left unused. Separator keys and Enter
 * commit the text or the highlighted suggestion, Backspace in an empty field raises
 * OnRemoveElement, and Escape commits. LateUpdate commits on a click outside the field and the
 * suggestion list, unless ExternalClickChecker returns false. IsFocused swaps the whole object
 * with a placeholder, and disabling the object unfocuses it and detaches the suggestion and value
 * handlers.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RectTransform = UnityEngine.RectTransform;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using application;

namespace ui5
{
    public sealed class LineFoldingInputController : MonoBehaviour
    {
        [SerializeField]
        private ExtendableInputField inputField;

        [SerializeField]
        private IntelliSenceUserController intelliSenceController;

        [Space(10)]
        [SerializeField]
        private GameObject inputFieldPlaceHolder;

        #region InputInterface

        public String InputValue { get { return inputField.text; } private set { inputField.text = value; } }

        #endregion InputInterface

        /// <summary>
        /// Raised whenever the current text should be committed; the owner then parses InputValue.
        /// </summary>
        public event System.Action OnEditingWasEnded;
        private void FireOnEditingWasEnded()
        {
            if (OnEditingWasEnded != null)
            {
                OnEditingWasEnded();
            }
        }

        /// <summary>
        /// Raised by Backspace while the field is empty.
        /// </summary>
        public event System.Action OnRemoveElement;


        [NonSerialized, Space(10)] private RectTransform rectTransform;
        [NonSerialized] private ScrollRect scrollRect;

        private Boolean _isFocused;
        /// <summary>
        /// Showing the field hides the placeholder and the other way round. Assigning the current
        /// value does nothing, so Refresh runs only on a real change. Setting false deactivates
        /// this object, which runs OnDisable, whose own IsFocused = false then finds the value
        /// unchanged.
        /// </summary>
        public Boolean IsFocused
        {
            get
            {
                return _isFocused;
            }
            set
            {
                if (_isFocused == value)
                {
                    return;
                }

                _isFocused = value;
                gameObject.SetActive(_isFocused);
                inputFieldPlaceHolder.SetActive(!_isFocused);
                Refresh();
            }
        }

        /// <summary>
        /// Points the suggestion list at this field and gives it the current license manager;
        /// ViewWillDisappear clears that manager again.
        /// </summary>
        public void ViewWillAppear()
        {
            intelliSenceController.Anchor = transform as RectTransform;
            intelliSenceController.LicenseManager = project.settings.ProjectTeamManager.LicenseManagerInstance;
        }

        public void ViewDidAppear()
        {
        }

        public void ViewWillDisappear()
        {
            intelliSenceController.LicenseManager = null;
        }

        public void ViewDidDisappear()
        {
        }

        private const Single arrowCheckInterval = 0.1f;

        /// <summary>
        /// Clears the text and unfocuses, which deactivates the field and shows the placeholder.
        /// </summary>
        public void Reset()
        {
            InputValue = String.Empty;
            IsFocused = false;
        }

        /// <summary>
        /// Acts only when visible. It keeps the field after the chips as the last sibling and, if
        /// focused, calls SetBottomOffset(0) on the parent scroll rect and reactivates typing.
        /// </summary>
        public void Refresh()
        {
            if (!UIHelper.IsVisible(rectTransform))
            {
                return;
            }

            transform.SetAsLastSibling();

            if (scrollRect != null && IsFocused)
            {
                scrollRect.SetBottomOffset(0f);
            }

            if (IsFocused)
            {
                ActivateInputField();
            }
        }

        /// <summary>
        /// Puts the chosen suggestion's email in the field and commits it at once, then asks for
        /// focus again so typing can go on.
        /// </summary>
        private void OnUserWasSelectedHandler(ralveto.Project.TeamUser user)
        {
            InputValue = user.EMail;
            FireOnEditingWasEnded();
            IsFocused = true;
        }

        public void TryFormInviteeFromInput()
        {
            FireOnEditingWasEnded();
        }

        /// <summary>
        /// Seeds the flag from the scene state, so the first IsFocused assignment compares against
        /// the real active state.
        /// </summary>
        private void Awake()
        {
            _isFocused = gameObject.activeSelf;
        }

        private void Start()
        {
            rectTransform = transform as RectTransform;
            scrollRect = GetComponentInParent<ScrollRect>();
            inputField.OnUpdateSelectedExternal += OnUpdateSelected;
        }

        /// <summary>
        /// Handlers are attached here and detached in OnDisable, so they run only while the field
        /// is active.
        /// </summary>
        private void OnEnable()
        {
            intelliSenceController.OnUserWasSelected += OnUserWasSelectedHandler;
            inputField.onValueChanged.AddListener(ChangeValueHandler);
        }

        private void OnDisable()
        {
            intelliSenceController.OnUserWasSelected -= OnUserWasSelectedHandler;
            inputField.onValueChanged.RemoveListener(ChangeValueHandler);
            IsFocused = false;
        }

        private void LateUpdate()
        {
            if (!UIHelper.IsVisible(rectTransform))
            {
                return;
            }

            ProceedInputEvents();

            // Outside Android, a focused field that lost keyboard focus without an outside click
            // is reactivated each frame.
            if (Application.platform != RuntimePlatform.Android && !IsExternalClick && IsFocused && !inputField.isFocused)
            {
                ActivateInputField();
            }
        }

        private void ProceedInputEvents()
        {
            if (IsExternalClick)
            {
                TryFormInviteeFromInput();
            }
        }

        /// <summary>
        /// Returns whether the key should still reach the input field. On mobile every key passes,
        /// as the inline note says. Handled keys are marked used. Arrow keys are used only while
        /// the suggestion list shows, yet still return true, so OnUpdateSelected drops them and
        /// keeps reading the queue.
        /// </summary>
        private Boolean KeyPressed(Event evt)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
            {
                // virtual keyboard lacking most key events - need this workaround
                return true;
            }

            switch (evt.keyCode)
            {
                case KeyCode.Backspace:
                    if (String.IsNullOrEmpty(inputField.text) && OnRemoveElement != null)
                    {
                        OnRemoveElement();
                        evt.Use();
                        return false;
                    }
                    return true;
                case KeyCode.Return:
                case KeyCode.Space:
                case KeyCode.Comma:
                case KeyCode.Semicolon:
                case KeyCode.KeypadEnter:
                    // With a highlighted suggestion, that user is committed; otherwise the typed
                    // text is committed and focus is kept.
                    if (intelliSenceController.HighlightedModel != null)
                    {
                        OnUserWasSelectedHandler(intelliSenceController.HighlightedModel.User);
                    }
                    else
                    {
                        TryFormInviteeFromInput();
                        IsFocused = true;
                    }
                    evt.Use();
                    return false;
                case KeyCode.Escape:
                    FireOnEditingWasEnded();
                    evt.Use();
                    return false;
                case KeyCode.UpArrow:
                case KeyCode.DownArrow:
                    if (intelliSenceController.IsVisible)
                    {
                        evt.Use();
                    }
                    return true;
            }

            return true;
        }

        private void ActivateInputField()
        {
            StartCoroutine(ActivateInputFieldWithDelay(0f));
        }

        /// <summary>
        /// With a nonzero delay it waits in real time and stops if focus was lost meanwhile;
        /// ActivateInputField passes 0, so activation is immediate. After one more frame the scroll
        /// offset is set to the bottom again.
        /// </summary>
        private IEnumerator ActivateInputFieldWithDelay(Single seconds)
        {
            if (!Mathf.Approximately(seconds, 0f))
            {
                yield return new WaitForSecondsRealtime(seconds);

                if (!IsFocused)
                {
                    yield break;
                }
            }

            inputField.ActivateInputField();

            yield return null;

            if (scrollRect != null)
            {
                scrollRect.SetBottomOffset(0f);
            }
        }

        public event Func<Vector3, Boolean> ExternalClickChecker;
        /// <summary>
        /// A click counts as outside only when click activity is present, the pointer is not over
        /// this field or the visible suggestion list, and no ExternalClickChecker returns false for
        /// it.
        /// </summary>
        private Boolean IsExternalClick
        {
            get
            {
                if (!InputHelper.DoesAnyClickActivityPresent)
                {
                    return false;
                }

                Vector3 mousePosition = Input.mousePosition;

                if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition))
                {
                    return false;
                }

                if (intelliSenceController.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(intelliSenceController.ContentHolder, mousePosition))
                {
                    return false;
                }

                if (ExternalClickChecker != null && !ExternalClickChecker(mousePosition))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Feeds typed text to the suggestion list only while focused; otherwise it clears the
        /// query.
        /// </summary>
        private void ChangeValueHandler(String value)
        {
            intelliSenceController.InputValue = IsFocused ? value : String.Empty;
        }

        /// <summary>
        /// Drains every pending event. Unused key-downs are returned for the field to process and
        /// other event types are dropped. If KeyPressed used a key and said not to send it, the
        /// method returns null at once and leaves the rest of the queue unread. On mobile, or when
        /// the field is unfocused, it returns null without touching the queue.
        /// </summary>
        private IList<Event> OnUpdateSelected(BaseEventData eventData)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
            {
                // no need for the workaround on mobile platforms
                return null;
            }

            if (!inputField.isFocused)
            {
                return null;
            }

            Int32 eventCount = Event.GetEventCount();

            if (eventCount == 0)
            {
                return null;
            }

            List<Event> eventList = new List<Event>(eventCount);

            Event evt = null;
            while (Event.PopEvent(evt = new Event()))
            {
                if (evt.rawType == EventType.KeyDown)
                {
                    Boolean sendEvent = KeyPressed(evt);

                    if (evt.type != EventType.Used)
                    {
                        eventList.Add(evt);
                    }
                    else if (!sendEvent)
                    {
                        return null;
                    }
                }
            }

            return eventList;
        }
    }
}
