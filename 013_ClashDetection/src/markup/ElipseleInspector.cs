/*
 * Primitive inspector for ellipse shapes, with no members of its own.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace markup
{
    public class ElipseleInspector : PrimitiveInspector
    {
        
    }
}
