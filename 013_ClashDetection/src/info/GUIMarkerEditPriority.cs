/*
 * Shows a fixed list of marker priorities as toggleable rows and returns the chosen one, or null,
 * to a callback the caller supplies. Awake builds one presenter per priority and links the
 * presenter list to the list builder, which draws rows from the pooled prefab. Refresh marks the
 * row for the given priority and sets the callback. Clicking a row selects it and returns at once,
 * Return and ForceClose report the current selection, and Restore clears it first so that null is
 * returned. One toggle holder keeps the selection for every path.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using System.Linq;
using UnityEngine;
using ui6;
using vim;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditPriority : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIMarkerEditPriority.RefreshData>, IClearable
    {
        /// <summary>
        /// The event is public, but Refresh assigns it directly. Its subscribers are therefore
        /// replaced on each refresh and removed on Clear.
        /// </summary>
        public event Action<RefNullable<vim.Marker.PriorityEnum>> OnReturn;

        [SerializeField]
        iGUIElement container;

        [SerializeField]
        SelectablePriority priorityPrefab;

        [SerializeField]
        private ui.common.Element returnButton;

        [SerializeField]
        private ui.common.Element restoreButton;

        [SerializeField]
        private CustomHeightListBuilderIGUI listBuilder;

        /// <summary>
        /// Redraws its row with the priority data and whether it is the toggled entry, but only
        /// while a view is attached.
        /// </summary>
        private class Presenter : ToggleablePresenter<SelectablePriority, IssuePriorityData>
        {
            public Presenter(IssuePriorityData data, SelectablePriority prefab, float height)
                : base(data, prefab, height)
            {
            }

            protected override void RefreshView()
            {
                if (IsViewExist)
                    View.Refresh(data, IsToggled);
            }
        }

        private List<Presenter> presenters = new List<Presenter>();
        /// <summary>
        /// Holds the single current selection. Null means no priority, which OnReturnClicked
        /// reports as null.
        /// </summary>
        private ToggleHolder<Presenter> selectonHolder = new ToggleHolder<Presenter>();

        void Awake()
        {
            returnButton.clickCallback += OnReturnClicked;
            restoreButton.clickCallback += OnRestoreClicked;
            // The builder reads this same list instance, so rows appear in the order the
            // presenters were added.
            listBuilder.LinkList(new ElementsHolderCustom<Presenter>(presenters));
            priorityPrefab.CreatePool(1);
            CreatePriorityes();
            // While a scrolling message box is shown, the list's scroll container is made passive,
            // and it is restored when the box hides.
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
        }

        private void HandleMessageBoxWithScroll(bool visible)
        {
            listBuilder.SetScrollContainerPassive(visible);
        }

        bool input2.IToggleConsumer.IsActive => false;
        void input2.IConsumer.Consume(input2.IReusableData inputData)
        { }
        void input2.IConsumer.Fill(input2.Input2Log log)
        { }

        public struct RefreshData
        {
            public RefNullable<vim.Marker.PriorityEnum> toSelect;
            public bool canSelectNone;
            public Action<RefNullable<vim.Marker.PriorityEnum>> OnReturn;
        }

        public void Refresh(RefreshData data)
        {
            // A null toSelect clears any earlier selection instead of keeping it.
            InnerRefresh(data.toSelect, data.canSelectNone);
            OnReturn = data.OnReturn;
        }

        void IClearable.Clear()
        {
            OnReturn = null;
            // Releases the built rows but keeps the presenters, so the list can be shown again
            // without recreating them.
            listBuilder.Release();
            ClearSelection();
        }

        public bool IsOpen()
        {
            return container.enabled;
        }

        public void ToggleVisible(bool enable)
        {
            container.enabled = enable;
            // The list builder follows visibility, so it is active only while the panel is shown.
            listBuilder.IsActive = enable;
        }

        private void InnerRefresh(RefNullable<vim.Marker.PriorityEnum> toSelect, bool canSelectNone)
        {
            if (toSelect != null)
            {
                SelectPriority(toSelect.Value);
            }
            else
            {
                ClearSelection();
            }

            restoreButton.setEnabled(canSelectNone);
        }

        public void ForceClose()
        {
            OnReturnClicked();
        }

        private void OnRestoreClicked()
        {
            ClearSelection();
            OnReturnClicked();
        }

        private void OnReturnClicked()
        {
            if (OnReturn != null)
            {
                // With no selection the callback gets null rather than a wrapped value. With no
                // callback, nothing happens.
                if (selectonHolder.current == null)
                {
                    OnReturn(null);
                    return;
                }
                OnReturn(new RefNullable<vim.Marker.PriorityEnum>(selectonHolder.current.data.priority));
            }
        }

        private void ClearSelection()
        {
            Select(null);
        }

        private void SelectPriority(vim.Marker.PriorityEnum epriority)
        {
            // A priority that has no presenter yields null here, which clears the selection.
            Presenter presenter = presenters.Where(s => s.data.priority == epriority).FirstOrDefault();
            Select(presenter);
        }

        private void CreatePriorityes()
        {
            // The order added here is the order of rows on screen, with None last.
            var issuesPriorityes = new List<vim.Marker.PriorityEnum>();
            issuesPriorityes.Add(vim.Marker.PriorityEnum.Blocker);
            issuesPriorityes.Add(vim.Marker.PriorityEnum.Critical);
            issuesPriorityes.Add(vim.Marker.PriorityEnum.Major);
            issuesPriorityes.Add(vim.Marker.PriorityEnum.Minor);
            issuesPriorityes.Add(vim.Marker.PriorityEnum.Trivial);
            issuesPriorityes.Add(vim.Marker.PriorityEnum.None);

            foreach (var priority in issuesPriorityes)
            {
                // Each lambda captures its own presenter because the variable is declared inside
                // the loop. A click selects that row and returns it immediately.
                IssuePriorityData data = MarkersHelper.priorities[priority];
                Presenter presenter = new Presenter(data, priorityPrefab, priorityPrefab.height);
                presenter.OnClick += () =>
                {
                    HandleElementClicked(presenter);
                    OnReturnClicked();
                };
                presenters.Add(presenter);
            }
        }

        private void HandleElementClicked(Presenter priority)
        {
            Select(priority);
        }

        private void Select(Presenter priority)
        {
            selectonHolder.Set(priority);
        }
    }
}
