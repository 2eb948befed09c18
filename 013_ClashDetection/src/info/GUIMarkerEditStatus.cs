/*
 * Shows marker statuses as toggleable rows and returns the chosen status, or null, to the callback
 * passed in Refresh. Awake creates one presenter for every status value and links the list to the
 * list builder. Refresh then adds or removes the Closed row according to canClose before marking
 * the requested status, so the selection is looked up in the list as it will be shown. Row clicks
 * select and return at once, the Return button reports the current selection, and Restore clears
 * it so that null goes back. Clear drops the callback and the selection and releases the built
 * rows.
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
    using Marker = vim.Marker;
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditStatus : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIMarkerEditStatus.RefreshData>, IClearable
    {
        [SerializeField]
        private iGUIElement container;

        [SerializeField]
        private SelectableStatus statusPrefab;

        [SerializeField]
        private ui.common.Element returnButton;

        [SerializeField]
        private ui.common.Element restoreButton;

        [SerializeField]
        private CustomHeightListBuilderIGUI listBuilder;

        /// <summary>
        /// Refresh replaces this callback rather than adding to it. Clear sets it to null, so later
        /// clicks report nothing.
        /// </summary>
        private event Action<RefNullable<vim.Marker.StatusEnum>> OnReturn;

        private class Presenter : ToggleablePresenter<SelectableStatus, MarkersHelper.Status>
        {
            public Presenter(MarkersHelper.Status data, SelectableStatus prefab, float height)
                : base(data, prefab, height)
            {
            }

            /// <summary>
            /// Redraws its row with the status data and toggle state, but only while a view is
            /// attached.
            /// </summary>
            protected override void RefreshView()
            {
                if (IsViewExist)
                    View.Refresh(data, IsToggled);
            }
        }

        private List<Presenter> presenters = new List<Presenter>();
        /// <summary>
        /// Holds the single current selection, and null means no status.
        /// </summary>
        private ToggleHolder<Presenter> selectonHolder = new ToggleHolder<Presenter>();

        void Awake()
        {
            returnButton.clickCallback += OnReturnClicked;
            restoreButton.clickCallback += OnRestoreClicked;
            listBuilder.LinkList(new ElementsHolderCustom<Presenter>(presenters));
            statusPrefab.CreatePool(1);
            CreatePresenters();
            // While a scrolling message box is visible, the list's scroll container is made
            // passive.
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

        public bool IsOpen()
        {
            return container.enabled;
        }

        public void ToggleVisible(bool enable)
        {
            container.enabled = enable;
            listBuilder.IsActive = enable;
        }

        public struct RefreshData
        {
            public RefNullable<vim.Marker.StatusEnum> toSelect;
            public bool canSelectNone;
            public bool canClose;
            public Action<RefNullable<vim.Marker.StatusEnum>> OnReturn;
        }

        public void Refresh(RefreshData data)
        {
            InnerRefresh(data.toSelect, data.canSelectNone, data.canClose);
            OnReturn = data.OnReturn;
        }

        void IClearable.Clear()
        {
            OnReturn = null;
            // Releases the built rows but keeps the presenters for the next time the list is
            // shown.
            listBuilder.Release();
            ClearSelection();
        }

        private void InnerRefresh(RefNullable<vim.Marker.StatusEnum> toSelect, bool canSelectNone, bool canClose)
        {
            // Runs before selection, so a Closed status to select is found when canClose is true.
            // When canClose is false, a Closed request finds no row and ends with no selection.
            ToggleClosedStatusEnabled(canClose);
            if (toSelect != null)
            {
                SelectStatus(toSelect.Value);
            }
            else
            {
                ClearSelection();
            }

            restoreButton.setEnabled(canSelectNone);
        }

        private void ToggleClosedStatusEnabled(bool canClose)
        {
            const vim.Marker.StatusEnum eClosed = vim.Marker.StatusEnum.Closed;
            // The Closed row counts as present if any presenter holds that status.
            Presenter closedPresenter = presenters.Find(st => st.data.status == eClosed);
            bool presenterExist = closedPresenter != null;
            // Acts only when the wanted state differs from the current one, so repeated refreshes
            // with the same canClose leave the list untouched.
            if (canClose != presenterExist)
            {
                if (canClose)
                {
                    Presenter presenter = CreatePresenter(eClosed);
                    // Puts Closed back at the index EnumUtil.IndexOf gives, so an index of 2
                    // places it after the first two rows. A negative index, or one above the
                    // current count, appends it instead.
                    int iClosed = EnumUtil.IndexOf(eClosed);
                    if (iClosed >= 0 && iClosed <= presenters.Count)
                    {
                        presenters.Insert(iClosed, presenter);
                    }
                    else
                    {
                        presenters.Add(presenter);
                    }
                }
                else
                {
                    presenters.Remove(closedPresenter);
                    // A selected Closed row that is removed is also deselected, so Return cannot
                    // report a status that is no longer listed.
                    if (closedPresenter == selectonHolder.current)
                    {
                        ClearSelection();
                    }
                }

                // Marks the list for rebuild because a row was added or removed.
                listBuilder.SetDirty();
            }

        }

        private void CreatePresenters()
        {
            // The list starts with every status, Closed included, and Refresh may remove it later.
            foreach (var value in EnumUtil.GetValues<Marker.StatusEnum>())
            {
                Presenter presenter = CreatePresenter(value);
                presenters.Add(presenter);
            }
        }

        private Presenter CreatePresenter(Marker.StatusEnum statusEnum)
        {
            var status = MarkersHelper.statuses[statusEnum];
            Presenter presenter = new Presenter(status, statusPrefab, statusPrefab.height);
            // Each call captures its own presenter, so a click selects that row and returns it
            // immediately.
            presenter.OnClick += () =>
            {
                HandleElementClicked(presenter);
                OnReturnClicked();
            };

            return presenter;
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
                // With no selection the callback gets null instead of a wrapped status. With no
                // callback, nothing happens.
                if (selectonHolder.current == null)
                {
                    OnReturn(null);
                    return;
                }
                OnReturn(new RefNullable<vim.Marker.StatusEnum>(selectonHolder.current.data.status));
            }
        }

        private void ClearSelection()
        {
            Select(null);
        }

        private void SelectStatus(vim.Marker.StatusEnum estatus)
        {
            // A status that has no presenter, such as Closed after removal, yields null and clears
            // the selection.
            Presenter presenter = presenters.Where(s => s.data.status == estatus).FirstOrDefault();
            Select(presenter);
        }

        private void HandleElementClicked(Presenter presenter)
        {
            Select(presenter);
        }

        private void Select(Presenter status)
        {
            selectonHolder.Set(status);
        }
    }
}
