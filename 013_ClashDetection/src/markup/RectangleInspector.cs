/*
 * Uses PrimitiveInspector's background and border binding unchanged and adds no members.
 */
using ui.common;
using UnityEngine;
using iGUI;

namespace markup
{
    public class RectangleInspector : PrimitiveInspector
    {
    }
}
