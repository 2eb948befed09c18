/*
 * Message component contract: Init sets display mode, width, maximum height and anchor pivot.
 * Refresh sets type, text, up to three optional buttons and an exit action, each null when
 * omitted. A type may have no color.
 */
using System;
using UnityEngine;

namespace cde.messageBox
{
    public interface IMessageComponent
    {
        void Init(MessageComponent.DisplayMode type, float width, float maxHeight, Vector2 anchorPivotPoint);

        void Refresh(
            MessageComponent.MessageType type,
            string messageText,
            MessageComponent.ButtonConfig btnConfig1 = null,
            MessageComponent.ButtonConfig btnConfig2 = null,
            MessageComponent.ButtonConfig btnConfig3 = null,
            Action exitAction = null);

        Color? GetMessageTypeColor(MessageComponent.MessageType type);
        RectTransform GetRectTransform();
    }
}
