/*
 * Runs a Unity message box that shows a styled header, a message body, up to three action buttons
 * and an exit control, and sizes itself to its text. Init must run first. It sets the display mode
 * (framed popup or embedded), the anchor and pivot point, the width and the maximum height.
 * Refresh then applies the header style for the message type, fills the buttons, wires the exit
 * action and sets the text. Setting the text measures it and resizes the body and the whole box.
 * Both exit controls raise one ExitClicked event, and each Refresh replaces that event's
 * subscriber.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace cde.messageBox
{
    public class MessageComponent : MonoBehaviour, IMessageComponent
    {
        #region SerializeFields
        /// <summary>
        /// Lower bound for maxHeight: InitNewSizes raises any smaller requested maximum to this
        /// value.
        /// </summary>
        [SerializeField]
        private float minimalHeight = 0;

        /// <summary>
        /// These three images are enabled only in Popup mode; Embedded mode hides the frame.
        /// </summary>
        [Header("Display Borders")]
        [SerializeField]
        private Image bordersImage = null;
        [SerializeField]
        private Image backgroundImage = null;
        [SerializeField]
        private Image lineImage = null;

        [Header("Header")]
        [SerializeField]
        private RectTransform headerRect = null;
        [SerializeField]
        private Image headerImage = null;
        [SerializeField]
        private Text headerText = null;
        /// <summary>
        /// Header close button; ConfigureExitButton shows it only in Popup mode.
        /// </summary>
        [SerializeField]
        private Button exitButton = null;


        [Header("Message")]
        [SerializeField]
        private Text messageText = null;
        [SerializeField]
        private RectTransform messageContentRect = null;

        [Header("Bottom buttons")]
        [SerializeField]
        private RectTransform buttonsRect = null;
        /// <summary>
        /// The bottom buttons are filled in order from the non-null ButtonConfigs, so button1
        /// always gets the first supplied config.
        /// </summary>
        [SerializeField]
        private NameableButton button1 = null;
        [SerializeField]
        private NameableButton button2 = null;
        [SerializeField]
        private NameableButton button3 = null;
        /// <summary>
        /// Bottom Cancel button, labelled in Awake; ConfigureExitButton shows it only in Embedded
        /// mode.
        /// </summary>
        [SerializeField]
        private NameableButton exitBottomButton = null;

        /// <summary>
        /// One style per MessageType. GetStyleByMessageType picks a style by which field holds it,
        /// not by the style's own messageType value.
        /// </summary>
        [Header("Styles")]
        [SerializeField]
        private MessageHeaderStyle ErrorStyle = null;
        [SerializeField]
        private MessageHeaderStyle WarningStyle = null;
        [SerializeField]
        private MessageHeaderStyle InfoStyle = null; 
        [SerializeField]
        private MessageHeaderStyle ConfirmationStyle = null;
        [SerializeField]
        private MessageHeaderStyle SuccessStyle = null;
        #endregion

        private RectTransform _rect;
        /// <summary>
        /// Cap on the box's total height, at least minimalHeight; RecalculateSizes fits the header,
        /// the text body and the buttons inside it.
        /// </summary>
        private float maxHeight;
        /// <summary>
        /// Box width; also the base for the text wrap width in CalcHeightRequiredToDisplayTextFull.
        /// </summary>
        private float width;
        /// <summary>
        /// Set by ConfigureDisplayMode; ConfigureExitButton reads it to choose which exit control
        /// to show.
        /// </summary>
        private DisplayMode displayMode;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Caches the RectTransform lookup on first use, so it works even before Awake has run.
        /// </summary>
        private RectTransform rect
        {
            get
            {
                if (_rect == null)
                {
                    _rect = GetComponent<RectTransform>();
                }
                return _rect;
            }
        }

        /// <summary>
        /// Last message text, never null, which CalcHeightRequiredToDisplayTextFull measures.
        /// </summary>
        private string _text = "";
        /// <summary>
        /// Holds at most the exit action of the latest Refresh, because ConfigureExitButton clears
        /// it first.
        /// </summary>
        private event Action ExitClicked;

        /// <summary>
        /// Both exit controls get listeners only once. Each listener reads ExitClicked when the
        /// control is clicked, so later Refresh calls change the action without re-adding
        /// listeners.
        /// </summary>
        private void Awake()
        {
            exitButton.onClick.AddListener(() =>
            {
                ExitClicked?.Invoke();
            });
            exitBottomButton.Refresh(UserText.Cancel,
                () =>
                {
                    ExitClicked?.Invoke();
                }
            );
        }

        /// <summary>
        /// Must run before Refresh. It records the mode, positions the box by one shared anchor and
        /// pivot point, and applies the size limits, which also resizes if they changed.
        /// </summary>
        public void Init(DisplayMode type, float width, float maxHeight, Vector2 anchorPivotPoint)
        {
            IsInitialized = true;

            ConfigureDisplayMode(type);

            // Anchor coordinates are normalised, so any component outside 0..1 falls back to the
            // centre, for example (1.2, 0.5) becomes (0.5, 0.5).
            if (anchorPivotPoint.x < 0 || anchorPivotPoint.x > 1 ||
                anchorPivotPoint.y < 0 || anchorPivotPoint.y > 1)
            {
                Debug.LogError("Trying to set > 1 or < 0 anchor positions to " + GetType() + ".Init() . Setting (0.5, 0.5).");
                anchorPivotPoint = new Vector2(0.5f, 0.5f);
            }

            // With anchorMin equal to anchorMax, sizeDelta is the box's actual size, which
            // RecalculateSizes relies on. The matching pivot keeps that point of the box fixed as
            // its height changes.
            rect.anchorMin = anchorPivotPoint;
            rect.anchorMax = anchorPivotPoint;
            rect.pivot = anchorPivotPoint;

            InitNewSizes(width, maxHeight);
        }

        #region Refresh UI

        /// <summary>
        /// Order matters: text is applied last because ConfigureText triggers RecalculateSizes,
        /// which reads the header and button rect heights. Null button configs are skipped, and a
        /// null exitAction hides both exit controls.
        /// </summary>
        public void Refresh(MessageType type, string messageText, ButtonConfig btnConfig1 = null, ButtonConfig btnConfig2 = null, ButtonConfig btnConfig3 = null, Action exitAction = null)
        {
            // If Init was never called, the box initialises itself as a centred popup at its
            // current size and returns. This call's message, buttons and style are not applied.
            if (!IsInitialized)
            {
                Debug.LogError("Exception: Call " + GetType() + ".Init() before Refresh() and any using. This time Inited with currend size and type.");
                Init(DisplayMode.Popup, rect.rect.width, rect.rect.height, new Vector2(0.5f, 0.5f));
                return;
            }

            MessageHeaderStyle style = GetStyleByMessageType(type);
            ConfigureStyle(style);
            ConfigureButtons(btnConfig1, btnConfig2, btnConfig3);
            ConfigureExitButton(exitAction);
            ConfigureText(messageText);
        }

        /// <summary>
        /// Returns null when no style is assigned for the type.
        /// </summary>
        public Color? GetMessageTypeColor(MessageType type)
        {
            return GetStyleByMessageType(type)?.headerTextColor;
        }


        public RectTransform GetRectTransform() => rect;

        private void ConfigureDisplayMode(DisplayMode type)
        {
            displayMode = type;

            // Any mode other than Popup or Embedded logs an error and leaves the frame hidden,
            // since the flag stays false.
            bool componentVisible = false;
            switch (type)
            {
                case DisplayMode.Popup:
                    {
                        componentVisible = true;
                        break;
                    }
                case DisplayMode.Embedded:
                    {
                        componentVisible = false;
                        break;
                    }
                default:
                    {
                        Debug.LogError($"Exception: Implement {GetType()}  DisplayMode = {displayMode}");
                        break;
                    }
            }

            bordersImage.enabled = componentVisible;
            backgroundImage.enabled = componentVisible;
            lineImage.enabled = componentVisible;
        }

        /// <summary>
        /// Returns null, after logging, if the type has no case here or its style field is
        /// unassigned. ConfigureStyle and GetMessageTypeColor both handle that null.
        /// </summary>
        private MessageHeaderStyle GetStyleByMessageType(MessageType type)
        {
            MessageHeaderStyle style = null;

            switch (type)
            {
                case MessageType.Error:
                    {
                        style = ErrorStyle;
                        break;
                    }
                case MessageType.Warning:
                    {
                        style = WarningStyle;
                        break;
                    }
                case MessageType.Info:
                    {
                        style = InfoStyle;
                        break;
                    }
                case MessageType.Success:
                    {
                        style = SuccessStyle;
                        break;
                    }
                case MessageType.Confirmation:
                    {
                        style = ConfirmationStyle;
                        break;
                    }
            }

            if (style == null)
            {
                Debug.LogError($"Exception: Implement {GetType()}  MessageType = {type}");
                return null;
            }
            return style;
        }

        private void ConfigureStyle(MessageHeaderStyle style)
        {
            if (style != null)
            {
                headerText.text = style.headerText;
                headerText.color = style.headerTextColor;

                // overrideSprite is set instead of sprite, so a null style sprite shows the
                // image's own sprite again.
                headerImage.overrideSprite = style.headerImageSprite;

                messageText.color = style.messageTextColor;
            }
            else
            {
                Debug.LogError("Exception: Missing MessageHeaderStyle for " + GetType());
            }
        }

        private void ConfigureExitButton(Action exitAction)
        {
            // Clearing first drops the previous exit action, so an exit control never fires an
            // action from an earlier Refresh.
            ExitClicked = null;

            bool exitActionExist = exitAction != null;
            if (exitActionExist)
            {
                ExitClicked += exitAction;
            }

            // Popup uses the header X and Embedded uses the bottom Cancel button. In either mode
            // the control is visible only when an exitAction was given.
            switch (displayMode)
            {
                case DisplayMode.Popup:
                    {
                        exitButton.gameObject.SetActive(exitActionExist);
                        exitBottomButton.gameObject.SetActive(false);
                        break;
                    }
                case DisplayMode.Embedded:
                    {
                        exitButton.gameObject.SetActive(false);
                        exitBottomButton.gameObject.SetActive(exitActionExist);
                        break;
                    }
                default:
                    {
                        Debug.LogError($"Exception: Implement {GetType()}  DisplayMode = {displayMode}");
                        break;
                    }
            }
        }

        /// <summary>
        /// Hides all three buttons, then shows one per supplied config, packed to the left.
        /// Example: (null, A, B) puts A on button1 and B on button2 and leaves button3 hidden.
        /// </summary>
        private void ConfigureButtons(ButtonConfig btnConfig1, ButtonConfig btnConfig2, ButtonConfig btnConfig3)
        {
            ClearButtons();

            List<ButtonConfig> configs = new List<ButtonConfig>();
            if (btnConfig1 != null)
            {
                configs.Add(btnConfig1);
            }
            if (btnConfig2 != null)
            {
                configs.Add(btnConfig2);
            }
            if (btnConfig3 != null)
            {
                configs.Add(btnConfig3);
            }

            if (configs.Any())
            {
                int index = 0;
                foreach (ButtonConfig config in configs)
                {
                    RefreshButtonByIndex(index, config);
                    index++;
                }
            }
        }

        /// <summary>
        /// Maps position 0..2 to button1..button3; any other index finds no button and is ignored.
        /// </summary>
        private void RefreshButtonByIndex(int index, ButtonConfig buttonConfig)
        {
            NameableButton button = null;
            switch (index)
            {
                case 0:
                    {
                        button = button1;
                        break;
                    }
                case 1:
                    {
                        button = button2;
                        break;
                    }
                case 2:
                    {
                        button = button3;
                        break;
                    }
            }

            if (button != null)
            {
                button.gameObject.SetActive(true);
                button.Refresh(buttonConfig.name, buttonConfig.action);
            }
        }

        private void ClearButtons()
        {
            button1.gameObject.SetActive(false);
            button2.gameObject.SetActive(false);
            button3.gameObject.SetActive(false);
        }

        /// <summary>
        /// Height = header + min(text + 12, maxHeight − header − buttons) + buttons + 5. Example:
        /// maxHeight 600, header 50, buttons 60 and text 200 gives body 212 and box 327. Text 700
        /// gives body 490 and box 605.
        /// </summary>
        private void RecalculateSizes()
        {
            float contentRectHeight = maxHeight;

            float headerHeight = headerRect.rect.height;
            float buttonsHeight = buttonsRect.rect.height;

            contentRectHeight -= headerHeight;
            contentRectHeight -= buttonsHeight;

            float textContent = CalcHeightRequiredToDisplayTextFull();

            float textContentHeight = textContent + 12;

            // Only the body height changes; its width stays as laid out.
            messageContentRect.sizeDelta = new Vector2(messageContentRect.sizeDelta.x, Mathf.Min(textContentHeight, contentRectHeight));
            float rectHeight = headerHeight + Mathf.Min(textContentHeight, contentRectHeight) + buttonsHeight + 5;
            // The box width is reset to the stored width on every recalculation.
            rect.sizeDelta = new Vector2(width, rectHeight);
        }

        /// <summary>
        /// Measures the wrapped height of _text with messageText's font settings at a wrap width of
        /// the box width minus 26. A new TextGenerator is used each time, so the visible Text's own
        /// layout is not affected.
        /// </summary>
        private float CalcHeightRequiredToDisplayTextFull()
        {
            var textWidth = width - 26;
            TextGenerator textGenerator = new TextGenerator();
            var generationSettings = messageText.GetGenerationSettings(new Vector2(textWidth, messageText.rectTransform.rect.height));

            return textGenerator.GetPreferredHeight(_text, generationSettings);
        }

        /// <summary>
        /// Recalculates only when width or maxHeight differs from the stored value. Example: with
        /// minimalHeight 200, a requested maxHeight of 150 is stored as 200.
        /// </summary>
        private void InitNewSizes(float width, float maxHeight)
        {
            bool sizeChanged = false;
            if (this.width != width)
            {
                this.width = width;
                sizeChanged = true;
            }

            if (this.maxHeight != maxHeight)
            {
                float height = minimalHeight;
                this.maxHeight = Mathf.Max(maxHeight, height);
                sizeChanged = true;
            }

            if (sizeChanged)
            {
                RecalculateSizes();
            }
        }

        private void ConfigureText(string newMessageText)
        {
            // A null message is treated as empty text, so the box shrinks to header, buttons and
            // the 12-unit body padding.
            _text = newMessageText ?? "";
            messageText.text = _text;

            RecalculateSizes();
        }

        #endregion



        #region Inner classes
        /// <summary>
        /// Inspector-editable appearance for one message type: header sprite, header text and
        /// colour, and message text colour.
        /// </summary>
        [Serializable]
        public class MessageHeaderStyle
        {
            [SerializeField]
            public MessageType messageType = MessageType.Error;
            [SerializeField]
            public Sprite headerImageSprite = null;
            [SerializeField]
            public string headerText;
            [SerializeField]
            public Color headerTextColor;
            [SerializeField]
            public Color messageTextColor;
        }

        /// <summary>
        /// Immutable label and click action for one bottom button.
        /// </summary>
        public class ButtonConfig
        {
            public string name { get; private set; }
            public Action action { get; private set; }

            public ButtonConfig(string name, Action action)
            {
                this.name = name;
                this.action = action;
            }
        }

        /// <summary>
        /// Popup draws the frame and uses the header close button; Embedded hides the frame and
        /// uses the bottom Cancel button.
        /// </summary>
        public enum DisplayMode
        {
            Popup,
            Embedded,
        };

        public enum MessageType
        {
            Error,
            Warning,
            Info,
            Confirmation,
            Success,
        };
        #endregion
    }
}
