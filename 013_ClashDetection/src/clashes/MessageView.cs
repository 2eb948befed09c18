/*
 * Shows one message's text in a UI Text element and renames its game object to that same text on
 * every repaint.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace clashes
{
    public sealed class MessageView : UIBehaviour
    {
        [SerializeField]
        Text messageElement = default;

        public void Repaint(MessagesController.MessageData model)
        {
            var messageData = model.text;

            messageElement.text = messageData;
            name = messageData;
        }
    }
}
