/*
 * Grouped detach-error view that adds nothing to BaseMessageView.
 */
using aux;
using UnityEngine;

namespace messagesqueue
{
    public class ProcoreDetachErrorAggregateView : BaseMessageView
    {
    }
}
