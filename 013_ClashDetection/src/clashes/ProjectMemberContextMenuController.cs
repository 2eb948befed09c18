/*
 * Controls a per-member context menu: a multistate expand element opens and closes a canvas
 * holding three rights items, each of which raises OnSetRights with a different ClashTestRoleEnum
 * value. Being a serializable plain class rather than a component, it relies on its owner to call
 * Initialize once before use and Update every frame. Update closes the menu on a mouse click
 * outside both the menu and the expand element, or when the element becomes non-interactable.
 * Escape closes it too, through the hotkey list handed to Strategy.Consume, while the consumer
 * reports itself active via IsExpanded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using input2;
using ui5;
using aux;

namespace clashes
{
    [Serializable]
    public sealed class ProjectMemberContextMenuController : IToggleConsumer
    {
        [SerializeField]
        private MultistateArea5 expandElement;

        [SerializeField]
        [Header("Context menu")]
        private Canvas holder;
        [SerializeField]
        [Space]
        private Area5 setAdminRughtsElement;
        [SerializeField]
        private Area5 setClashResultEditorRightsElement;
        [SerializeField]
        private Area5 setNoRightsElement;

        public bool Interectable
        {
            get => expandElement.Area.interactable;
            set => expandElement.Area.interactable = value;
        }

        public bool IsExpanded
        {
            // Open state is the holder canvas's enabled flag, so disabling the canvas elsewhere
            // also reads as closed.
            get => holder.enabled;
            set
            {
                // Skips redundant sets, so the menu is not repositioned on every Update while it
                // is already closed.
                if (IsExpanded == value)
                    return;

                Vector2 anchoredPoint = defaultContexMenuAnchoredPosition;
                ShowMenu(value, anchoredPoint);
                // Runs after ShowMenu because IsExpanded reads the canvas just changed, giving
                // state 1 when open and 0 when closed.
                expandElement.State = IsExpanded ? 1 : 0;
            }
        }

        public event Action<ProjectMember.ClashTestRoleEnum> OnSetRights;

        public void Initialize()
        {
            // Toggles through IsExpanded, so opening this way always uses the default anchored
            // position.
            expandElement.Area.onPointerClickWasOccurred += (data) => IsExpanded = !IsExpanded;
            setAdminRughtsElement.onPointerClickWasOccurred += (data) => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator);
            setClashResultEditorRightsElement.onPointerClickWasOccurred += (data) => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.TestResultEditor);
            setNoRightsElement.onPointerClickWasOccurred += (data) => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.NoRights);

            InitializeHotkeys();
        }

        public void ShowMenu(Vector2 screenPoint)
        {
            Vector2 anchoredPoint = screen2menu(screenPoint);

            const bool isExtended = true;
            // Opens at the converted point directly, bypassing the IsExpanded setter and its
            // expand element state update.
            ShowMenu(isExtended, anchoredPoint);
        }

        public void Update()
        {
            // Called each frame; a non-interactable expand element forces the menu closed.
            if (IsExternalClick || !Interectable)
                IsExpanded = false;
        }

        private bool IsExternalClick
        {
            get
            {
                //  делаем дешевле

                bool leftClick = Input.GetMouseButtonDown((int)MouseButton.left);
                bool rightClick = Input.GetMouseButtonDown((int)MouseButton.right);
                bool middleClick = Input.GetMouseButtonDown((int)MouseButton.middle);

                // Only the frame in which a left or right button goes down counts, and never when
                // the middle button is pressed in the same frame.
                bool isMouseClick = (leftClick || rightClick) && (middleClick == false);
                if (isMouseClick == false)
                    return isMouseClick;

                //  попали в меню?

                RectTransform rtMenu = (holder.transform as RectTransform);

                bool isClickMenu = RectTransformUtility.RectangleContainsScreenPoint(rtMenu, Input.mousePosition);
                // Clicks inside the menu or on the expand element are not external; the latter is
                // handled by the element's own toggle.
                if (isClickMenu)
                    return false;

                //  попали в элемент?

                RectTransform rtElement = (expandElement.Area.transform as RectTransform);

                bool isClickOnElement = RectTransformUtility.RectangleContainsScreenPoint(rtElement, Input.mousePosition);
                if (isClickOnElement)
                    return false;

                //  no result - click is external.

                return true;
            }
        }

        private void ShowMenu(bool isExpanded, Vector2 anchoredPoint)
        {
            holder.enabled = isExpanded;

            if (isExpanded)
                (holder.transform as RectTransform).anchoredPosition = anchoredPoint;
        }

        public Vector2 screen2menu(Vector2 screenPoint)
        {
            RectTransform rtElement = expandElement.Area.transform as RectTransform;
            Vector2 localPoint = Vector2.zero;

            // Converts into the expand element's local space using the UI camera. If the
            // conversion fails, the default position is used.
            bool ok = RectTransformUtility.ScreenPointToLocalPointInRectangle(rtElement, screenPoint, UnityHelpers.UICamera, out localPoint);
            if (ok == false)
                return defaultContexMenuAnchoredPosition;

            RectTransform rtMenu = holder.transform as RectTransform;
            float offset = menuOffset * UnityHelpers.ui3Scale;

            // Shifts right by the menu width minus the scaled offset, and up by the offset. With
            // width 200, scale 1 and local point (10, -5), the result is (192, 13).
            localPoint.x += rtMenu.rect.width - offset;
            localPoint.y += offset;
            return localPoint;
        }

        private void InitializeHotkeys()
        {
            hotkeys = GetTriggers();
        }

        //  defaul contex menu point.
        private readonly Vector2 defaultContexMenuAnchoredPosition = new Vector2(0f, -2f);
        //  X, Y
        private readonly float menuOffset = 18f;

        /// <summary>
        /// Null until Initialize builds it; Consume and Fill pass it on as it is.
        /// </summary>
        private IEnumerable<TriggerData> hotkeys;

        private IEnumerable<TriggerData> GetTriggers()
        {
            List<TriggerData> triggers = new List<TriggerData>();

            //  Escape key for external click imitation.
            triggers.Add(new TriggerData("External click", () => IsExpanded = false, new HotKeyConfig(KeyCode.Escape)));

            return triggers;
        }

        //  Consumer implementation. ---

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
        }

        public void Fill(Input2Log log)
        {
            log.Add("ProjectMemberContextMenuController");

            TriggerData.Fill(log, hotkeys, true);
        }

        /// <summary>
        /// Reports the consumer as active exactly while the menu canvas is enabled.
        /// </summary>
        bool IToggleConsumer.IsActive => IsExpanded;
    }
}
