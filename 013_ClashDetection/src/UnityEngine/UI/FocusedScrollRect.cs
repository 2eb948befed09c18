/*
 * Subclasses ScrollRect without adding or changing any behaviour.
 */
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public sealed class FocusedScrollRect : ScrollRect
    {

    }
}
