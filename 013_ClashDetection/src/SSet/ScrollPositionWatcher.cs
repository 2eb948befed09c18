/*
 * Reports whether a float source has moved by at least delta since the last reported change,
 * starting from 0.
 */
using System;
using UnityEngine;

namespace SSet
{
    public class ScrollPositionWatcher
    {
        private Func<float> getPosition;
        private float delta;
        private float lastPosition;

        public ScrollPositionWatcher(Func<float> getPosFunc, float delta = 0.0001f)
        {
            getPosition = getPosFunc;
            this.delta = delta;
            lastPosition = 0;
        }

        public bool IsChanged()
        {
            float currentPos = getPosition();
            bool hasChanged = Mathf.Abs(currentPos - lastPosition) >= delta;

            // lastPosition moves only on a reported change, so slow drift adds up. With delta
            // 0.0001, readings of 0.00005 and then 0.00012 give false and then true.
            if (hasChanged)
                lastPosition = currentPos;

            return hasChanged;
        }
    }
}
