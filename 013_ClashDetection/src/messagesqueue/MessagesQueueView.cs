/*
 * Panel that lists queued messages, letting the user filter them by text and severity, dismiss
 * them and close the panel. Awake wires the controls, the Escape trigger and the severity filter
 * once. Show builds one presenter per displayable message, subscribes to the queue's add, remove
 * and close events and to language changes, and links the presenter list to the list builder.
 * Close undoes all of this and marks every message read, so Show and Close must be called in
 * pairs. The presenters list is shared by reference with the element holder and the list builder,
 * so all three see the same entries and indexes.
 */
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using Daltalia.Localization;
using System.Text.RegularExpressions;
using ui.common;
using ui6;
using input2;

namespace messagesqueue
{
    [RequireComponent(typeof(TransparencyAnimation))]
    [RequireComponent(typeof(ui.common.Area))]
    public class MessagesQueueView : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        iGUIElement container;
        [SerializeField]
        Animatable transparencyAnimation;

        [Space]
        [SerializeField]
        SeverityFiltersView severityFiltersView;

        [SerializeField]
        SimpleFilterViewImpl filterView;

        [SerializeField]
        Element clearAllBtn;
        [SerializeField]
        Element closeBtn;
        [SerializeField]
        Element closeElementBottom;

        [SerializeField]
        Element blocker;

        [SerializeField]
        CustomHeightListBuilderIGUI listBuilder;
        [SerializeField]
        Element emptyListLabel;

        [Space]
        [SerializeField]
        MessagePresenterPrefabs prefabs;

        public iGUIElement GestureBlockerElement
        {
            get { return this.blocker; }
        }
        public bool IsActive { get { return VisibleProp.Value; } }

        #region Private Fields

        List<TriggerData> triggers;
        private EventedProperty<bool> visibleProp = new EventedProperty<bool>();

        List<IMessagePresenter> presenters;

        ElementsHolderCustom<IMessagePresenter> holder;

        MessagesQueue controller;

        #endregion

        #region Initialization

        public IGetEventedProperty<bool> VisibleProp { get { return this.visibleProp; } }

        protected void Awake()
        {
            // Escape is bound to the close button, so it closes the panel just as a click would.
            triggers = new List<TriggerData>() {
                TriggerData.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape))
            };

            presenters = new List<IMessagePresenter>();

            // The holder wraps the same list instance rather than a copy, which keeps holder
            // indexes aligned with presenters indexes.
            holder = new ElementsHolderCustom<IMessagePresenter>(presenters);

            controller = LSingleton<MessagesQueue>.Instance;

            prefabs.InitPools();

            severityFiltersView.OnFlagsChanged += RefreshFilter;
            filterView.OnFilterValueChanged += RefreshFilter;
            visibleProp.OnChanged += VisibleProp_OnChanged;

            blocker.clickCallback += delegate {};
            closeBtn.clickCallback += Close;
            closeElementBottom.clickCallback += Close;
            clearAllBtn.clickCallback += ClearBtn_clickCallback;

            iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
        }

		#endregion

		#region Logic

		public void Show()
        {
            foreach (var message in controller.GetMessagesForDisplay())
            {
                // A message may give no presenter, and such messages are simply not listed.
                IMessagePresenter presenter = message.CreateQueueViewPresenter(prefabs);
                if (presenter != null)
                {
                    presenters.Add(presenter);
                }
            }

            severityFiltersView.Refresh(presenters);

            RefreshEmptyLabel();

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            controller.OnMessageAdded += Controller_OnMessageAdded;
            controller.OnMessageRemoved += Controller_OnMessageRemoved;
            controller.OnCloseViewRequired += Controller_OnCloseViewRequired;

            listBuilder.LinkList(holder);
            listBuilder.IsActive = true;

            this.visibleProp.Value = true;
        }

        void RefreshEmptyLabel()
        {
            // When the list is empty, both flags are true because TrueForAll on an empty list
            // returns true. The empty-queue text then takes priority over the all-filtered-out
            // text.
            bool allFiltered = presenters.Count == 0;
            bool filteredOut = this.presenters.TrueForAll(x => x.isFiltered);

            emptyListLabel.enabled = allFiltered | filteredOut;
            if (allFiltered)
            {
                emptyListLabel.Title = UserText.MessagesQueueEmpty;
            }
            else if (filteredOut)
            {
                emptyListLabel.Title = UserText.MessagesQueueAllElementsFilteredOut;
            }
        }

        void RefreshFilter()
        {
            // The wildcard pattern from the text field is matched case-insensitively, and a null
            // field is treated as an empty pattern.
            Regex filter = TypeHelper.WildcardToRegex(
                filterView.TextField.Value ?? string.Empty,
                RegexOptions.IgnoreCase
            );

            bool isSomethingChanged = false;
            foreach (var presenter in presenters)
            {
                bool wasFiltered = presenter.isFiltered;

                // A presenter is hidden when it fails either the text pattern or the current
                // severity flags.
                presenter.isFiltered = !presenter.MatchFilter(filter, severityFiltersView.SeverityFlags);

                isSomethingChanged |= (wasFiltered != presenter.isFiltered);
            }

            // The label and list are rebuilt only when at least one presenter changed its filtered
            // state.
            if (isSomethingChanged)
            {
                RefreshEmptyLabel();
                this.listBuilder.SetDirty();
            }
        }

        private void VisibleProp_OnChanged(bool visible)
        {
            transparencyAnimation.Visible = visible;
        }

        void Controller_OnMessageAdded(IMessage message)
        {
            IMessagePresenter presenter = message.CreateQueueViewPresenter(prefabs);
            if (presenter != null)
            {
                severityFiltersView.HandlePresenterAdded(presenter);
                presenters.Add(presenter);
            }

            RefreshEmptyLabel();

            this.listBuilder.SetDirty();
        }

        void Controller_OnMessageRemoved(IMessage message)
        {
            // Presenters are matched to messages by Guid. The holder element at the same index is
            // released and its severity count decremented before the entry is removed, because
            // removing it first would shift the indexes.
            int index = presenters.FindIndex(x => x.Guid == message.Guid);
            if (index >= 0)
            {
                holder.Get(index).Release();
                severityFiltersView.HandlePresenterRemoved(presenters[index]);
                presenters.RemoveAt(index);
            }

            RefreshEmptyLabel();

            this.listBuilder.SetDirty();
        }

        void Controller_OnCloseViewRequired()
        {
            this.Close();
        }

        private void ClearBtn_clickCallback()
        {
            // Only presenters the user can see are dismissed. FindAll returns a separate list, so
            // the loop does not run over presenters itself even if dismissing a message changes
            // it.
            var currents = presenters.FindAll(x => !x.isFiltered);
            foreach (var current in currents)
            {
                current.TriggerDismissCommand();
            }
        }

        public void Close()
        {
            // Every message is marked read and all subscriptions made in Show are removed, so a
            // closed panel no longer reacts to queue or language events.
            controller.MarkAllMessagesAsRead();
            controller.OnMessageAdded -= Controller_OnMessageAdded;
            controller.OnMessageRemoved -= Controller_OnMessageRemoved;
            controller.OnCloseViewRequired -= Controller_OnCloseViewRequired;
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        
            listBuilder.Release();
            listBuilder.IsActive = false;

            presenters.Clear();

            filterView.Clear();

            this.visibleProp.Value = false;
        }

        void RefreshLocale()
        {
            foreach (var presenter in presenters)
            {
                presenter.RefreshLocale();
            }

            RefreshEmptyLabel();

            listBuilder.SetDirty();
        }

        public void Consume(IReusableData inputData)
        {
            // Input is matched against the Escape trigger, and then all of it is consumed so
            // nothing passes on while the panel is open.
            input2.Strategy.Consume(inputData, triggers);

            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("MessagesQueueView");

            TriggerData.Fill(log, triggers, true);
        }

        #endregion
    }
}
