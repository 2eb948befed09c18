/*
 * A screen listing the Procore, Box and Forge integration subviews. Each subview is refreshed on
 * entry and on a language change. Subviews are reordered so that active integrations come first.
 * The screen can also be opened programmatically to trigger a Box detach or a Forge disconnect,
 * then scroll the returned button into view. Escape and the close button revert the features
 * controller's state. Input is handled through the Input2 consumer interface while the screen is
 * visible.
 */
using System.Collections;
using System.Collections.Generic;
using ui.common;
using ui5;
using vim;
using input2;
using application.logic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using iGUI;
using Daltalia.Localization;
using Vector2 = UnityEngine.Vector2;

namespace integration {
    public sealed class IntegrationListScreen : Screen5, IToggleConsumer {
        [Header("Core")]
        [SerializeField]
        Canvas canvas;

        [Header("Header Bar")]
        [SerializeField]
        ZText contentTitleLabel;
        [SerializeField]
        Button closeBtn;

        [SerializeField]
        ScrollRect scroll;

        [SerializeField]
        integration.procore.ProcoreListSubview procore;
        [SerializeField]
        integration.box.BoxListSubview box;
        [SerializeField]
        integration.forge.ForgeListSubview forge;

        List<TriggerData> triggers;
        List<IIntegrationListScreenSubview> subviews = new();

        Coroutine focusCoroutine;

        protected override void Awake() {
            base.Awake();
            forceHideOnStart = false;
        }

        protected override void Start() {
            base.Start();
        
            // The list order here is only the starting order; ResortSubviews later reorders both
            // the list and the sibling indices.
            subviews.Add(procore);
            subviews.Add(box);
            subviews.Add(forge);
        
            foreach (var subview in subviews) {
                subview.Init();
            }
        
            closeBtn.onClick.AddListener(HandleCloseBtnClick);

            LocalizationImpl.Instance.OnLanguageWasChanged += HandleLanguageChanged;

            RefreshTitleLabel();

            aux.LSingleton<Input2>.Instance.RegisterMainLogic(this);

            // Escape is bound to the close button, so it follows the same path as a click.
            triggers = new List<TriggerData>() {
                TriggerData.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape))
            };

            RefreshSubviews();
            ResortSubviews();
        }

        public void Show() {
            Enter();
        }

        public void DetachBoxCDEShortcut(vim.ProjectExternalLinks.Shortcut shortcut) {
            if (!IsVisible) {
                Enter();
            }
            
            // The Box subview performs the detach as if its own button were clicked, and returns
            // the element to scroll to, which may be null.
            var buttonToFocus = box.ImitateOnDetachClick(shortcut);
            TryFocusOnElement(buttonToFocus);
        }
        
        public void DisableForgeCDEIntegration() {
            if (!IsVisible) {
                Enter();
            }
            
            var buttonToFocus = forge.ImitateOnDisconnectClick();
            TryFocusOnElement(buttonToFocus);
        }
        
        public void Enter() {
            // The statistic is recorded only when the screen goes from minimized to shown, not
            // when Enter repeats while it is already open.
            if (IsMinimized) {
                Statistics.AddStat(StatActionType.showIntegrationList);
            }
            IsMinimized = false;
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INTEGRATION_LIST_SCREEN;

            RefreshSubviews();
            ResortSubviews();
        }

        public void Exit() {
            IsMinimized = true;

            if (focusCoroutine != null) {
                StopCoroutine(focusCoroutine);
                focusCoroutine = null;
            }
        }

        private void RefreshSubviews() {
            foreach (var subview in subviews) {
                subview.Refresh();
            }
        }

        private void ResortSubviews() {
            // Comparing b to a puts active integrations first, because true sorts above false.
            // Ties are ordered by the sorting label. For example, an active Box with an inactive
            // Forge and an inactive Procore sorts Box first, then the other two by label.
            subviews.Sort((a, b) => {
                var connectionCompare = b.IsIntegrationActive.CompareTo(a.IsIntegrationActive);

                if (connectionCompare == 0)
                    return a.IntegrationSortingLabel.CompareTo(b.IntegrationSortingLabel);

                return connectionCompare;
            });

            for (int i = 0; i < subviews.Count; i++) {
                // Sibling indices are applied in sorted order, so the on-screen layout matches the
                // list.
                subviews[i].container.SetSiblingIndex(i);
            }
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {

        }

        private void HandleLanguageChanged() {
            RefreshTitleLabel();
            RefreshSubviews();
        }

        private void RefreshTitleLabel() {
            contentTitleLabel.text = aux.UserText.Integrations;
        }

        private void TryFocusOnElement(RectTransform element) {
            if (element == null) {
                return;
            }

            // Only one focus routine runs at a time. A newer request cancels the pending one.
            if (focusCoroutine != null) {
                StopCoroutine(focusCoroutine);
                focusCoroutine = null;
            }

            focusCoroutine = StartCoroutine(GetFocusRoutine(element));
        }

        IEnumerator GetFocusRoutine(RectTransform element) {
            // Waiting for the end of the frame lets layout settle after Enter or the subview
            // action, so the rects read below are current.
            yield return new WaitForEndOfFrame();

            var viewTop = UIHelper.TopOffset(scroll);
            var viewBottom = viewTop + scroll.viewport.rect.height;
            // The point is negated so that distance down the content becomes a positive offset,
            // comparable with viewTop.
            var elementTop = -scroll.content.InverseTransformPoint(element.position).y;
            var elementBottom = elementTop + element.rect.height;
            
            // The content scrolls only as far as needed. For example, with viewTop 100 and a
            // viewport height of 400, the view covers 100 to 500. An element from 550 to 610 then
            // gets an anchored y of 610 - 400 = 210.
            if (elementTop < viewTop) {
                scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x, elementTop);
            }
            else if (elementBottom > viewBottom) {
                scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x, 
                    elementBottom - scroll.viewport.rect.height);
            }

            focusCoroutine = null;
        }

        void HandleCloseBtnClick() {
            aux.Singleton<FeaturesController>.Instance.RevertState();
        }

        #region Input2 Implementation

        public void Consume(IReusableData inputData) {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log) {
            log.Add("IntegrationScreen");
            TriggerData.Fill(log, triggers, true);
        }

        /// <summary>
        /// Input is consumed only while the screen is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;

        #endregion
    }
}
