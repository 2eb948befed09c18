/*
 * Defines unselect-all states and which part of an element the pointer hovers over: none, border
 * or body.
 */
using UnityEngine;

namespace SelInspector
{
    public enum EUnselectAllState
    {
        None,
        All,
        Partial
    }

    public enum HoverTarget { NONE, BORDER, BODY }
}
