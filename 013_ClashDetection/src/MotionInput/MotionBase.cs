/*
 * Defines the ray payload of motion events and the abstract MonoBehaviour base whose event motion
 * sources raise with it.
 */
using UnityEngine;
using System;

namespace MotionInput
{
    public sealed class RayRef : EventArgs
    {
        public readonly Ray ray;

        public RayRef(Ray ray)
        {
            this.ray = ray;
        }
    }

    public abstract class MotionBase : MonoBehaviour
    {
        public abstract event EventHandler<RayRef> MotionEvent;
    }
}
