using aux;
using UnityEngine;

namespace messagesqueue
{
    public class SimpleMessageView : BaseMessageView
    {
    }
}
