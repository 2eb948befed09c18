/*
 * Drives the attach/detach button block of an issue panel. Refresh takes a RefreshData snapshot
 * and sets the button caption and whether it can be clicked. While a change is pending it hides
 * the button and shows a playing progress animation instead. It also shows an optional error label
 * and adds that label's measured height to the container's height. A button click goes through the
 * stored ClickHandler, which each Refresh replaces and Clear drops, so a click only reaches the
 * callback from the latest snapshot.
 */
using iGUI;
using info;
using System;
using UnityEngine;
using UnityEngine.Events;
using aux;
using ui.common;

namespace info
{
    public class ProcoreInfoAttachment : MonoBehaviour, IRefreshableBy<ProcoreInfoAttachment.RefreshData>, IChangeVisible, IClearable, MarkerInfoGuiElements.IHeightChanger
    {
        public struct RefreshData
        {
            public bool isAttached;
            public bool isWaitingForChange;
            public string errorMessage;
            /// <summary>
            /// A null handler leaves the button non-interactable, and clicks then invoke nothing.
            /// </summary>
            public Action clickHandler;
        }

        [Header("Blocks")]
        [SerializeField] private iGUIElement container = null;
        [SerializeField] private Element button = null;
        [SerializeField] public TextureAnimation progressAnimation = null;
        [SerializeField] private iGUIElement progressAnimationHolder = null;
        [SerializeField] private Element errorLabel = null;

        [Header("Settings")]
        [SerializeField] private float baseHeight = 48;

        private event Action ClickHandler;
        public event Action OnHeightChanged;

        private void Awake()
        {
            button.clickCallback += HandleClick;
            // Hidden until a Refresh reports a pending change.
            progressAnimationHolder.setEnabled(false);
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        private void HandleClick()
        {
            ClickHandler?.Invoke();
        }

        public void Clear()
        {
            ClickHandler = null;
        }

        public void Refresh(RefreshData data)
        {
            button.Title = data.isAttached ? UserText.DetachIssueFromProcore : UserText.ElevateIssueToProcoreRFI;
            ClickHandler = data.clickHandler;
            button.Interactable = data.clickHandler != null;
            button.enabled = !data.isWaitingForChange;

            progressAnimationHolder.enabled = data.isWaitingForChange;
            if (data.isWaitingForChange)
            {
                progressAnimation.Play();
            }
            else
            {
                progressAnimation.Stop();
            }

            float errorHeight = 0;
            // Remembered so that OnHeightChanged fires only when the label's visibility flips; a
            // longer message on a label that is already shown resizes the container without
            // raising the event.
            var prevEnabled = errorLabel.enabled;
            if (string.IsNullOrEmpty(data.errorMessage))
            {
                errorLabel.enabled = false;
            }
            else
            {
                errorLabel.enabled = true;
                errorLabel.Title = data.errorMessage;
                var content = new GUIContent(data.errorMessage);
                errorHeight = errorLabel.Style.CalcHeight(
                    content,
                    errorLabel.rect.width
                );
                errorLabel.setHeight(errorHeight);
            }
            // A local copy keeps the serialized base value unchanged; adding to the field itself
            // would make the block grow on every refresh.
            float baseHeight = this.baseHeight;
            if (errorLabel.enabled)
            {
                baseHeight += errorHeight;
            }
            container.setHeight(baseHeight);

            if (errorLabel.enabled != prevEnabled && OnHeightChanged != null)
            {
                OnHeightChanged();
            }
        }
    }
}
