/*
 * Shows a modal popup that asks how a batch of issues should be handled for RFIs and reports the
 * answer through a callback. Show stores the callback and enables the holder. Each of the four
 * click targets calls CloseWithChoice, which invokes that callback and then hides the popup.
 * Visibility lives in holder.enabled and is copied into VisibleProp, which Start registers with
 * iGUIHelper. While the popup is visible it acts as an input consumer, and its only hotkey is
 * Escape, built from the cancel element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using application.logic;
using input2;

namespace info
{
    public class BatchElevateToRFIPopup : MonoBehaviour, IToggleConsumer, IConsumer
    {
        public static BatchElevateToRFIPopup Instance
        {
            get { return aux.Singleton<BatchElevateToRFIPopup>.Instance; }
        }

        [SerializeField]
        Area holder;
        [SerializeField]
        Area elevateToNewClickArea;
        [SerializeField]
        Area elevateToExistingClickArea;
        [SerializeField]
        Area doNotElevateClickArea;
        [SerializeField]
        Element cancelElement;

        /// <summary>
        /// Cancel comes either from clicking cancelElement or from Escape, because the Escape
        /// trigger is generated from that same element.
        /// </summary>
        public enum Choice
        {
            Cancel,
            ElevateToNewRFI,
            ElevateToExistingRFI,
            DoNotElevateAndContinue
        }

        /// <summary>
        /// Each Show call replaces this value, and closing the popup does not reset it.
        /// </summary>
        Action<Choice> callback;
        EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
        List<TriggerData> triggers;

        private void Awake()
        {

            holder.clickCallback += () => { }; // just for disable clicking outside popup background
            elevateToNewClickArea.clickCallback += () => { CloseWithChoice(BatchElevateToRFIPopup.Choice.ElevateToNewRFI); };
            elevateToExistingClickArea.clickCallback += () => { CloseWithChoice(BatchElevateToRFIPopup.Choice.ElevateToExistingRFI); };
            doNotElevateClickArea.clickCallback += () => { CloseWithChoice(BatchElevateToRFIPopup.Choice.DoNotElevateAndContinue); };
            cancelElement.clickCallback += () => { CloseWithChoice(BatchElevateToRFIPopup.Choice.Cancel); };

            // Leaving the message-box screen hides the popup without invoking the callback, so the
            // caller gets no Choice in that case.
            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
            {
                if (from != application.logic.ScreensEnum.MEASSAGE_BOX)
                    return;

                IsVisible = false;
            };

            InitHotkeys();
        }

        private void Start()
        {
            VisibleProp.Value = IsVisible;
            iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
        }

        public bool IsVisible
        {
            get { return holder.enabled; }
            set
            {
                // Returning early on an unchanged value keeps VisibleProp from being set again
                // when nothing changed.
                if (IsVisible == value)
                    return;

                holder.enabled = value;
                VisibleProp.Value = IsVisible;
            }
        }

        public void Show(System.Action<Choice> callback)
        {
            this.callback = callback;
            IsVisible = true;
        }

        void CloseWithChoice(Choice choice)
        {
            // The callback runs before the popup hides, so it still sees IsVisible as true. With a
            // null callback the popup only hides.
            if (callback != null)
                callback(choice);
            IsVisible = false;
        }

        bool IToggleConsumer.IsActive
        {
            get { return IsVisible; }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            // Triggers are matched first. ConsumeAllData then marks the rest of the input as used,
            // so keys that match no trigger are taken too while the popup is active.
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("BatchElevateToRFIPopup");
            TriggerData.Fill(log, triggers, true);
        }

        #region Hotkeys
        /// <summary>
        /// Runs in Awake, so the trigger list exists before Consume or Fill can read it.
        /// </summary>
        void InitHotkeys()
        {
            triggers = new List<TriggerData>();
            triggers.Add(GetTrigger_Cancel());
        }

        TriggerData GetTrigger_Cancel()
        {
            return TriggerData.Generate(
                cancelElement,
                new HotKeyConfig(KeyCode.Escape)
            );
        }
        #endregion
    }
}
