using aux;
using Ticket.Common;
using UnityEngine;

namespace messagesqueue
{
    public class SimpleMessageView : BaseMessageView
    {
    }
}
