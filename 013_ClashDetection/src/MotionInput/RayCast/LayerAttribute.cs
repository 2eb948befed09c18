/*
 * Field-only marker attribute with no members, used on the mask field of
 * LayerRaycasterObjectProvider.
 */
using System;
using UnityEngine;

namespace MotionInput.RayCast
{
    [AttributeUsage(AttributeTargets.Field)]
    public class LayerAttribute : PropertyAttribute
    {

    }
}
