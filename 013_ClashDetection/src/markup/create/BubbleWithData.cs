/*
 * Wraps a bubble holder together with a fixed position, passing animation and visibility calls
 * through and moving the holder to that position whenever it is shown.
 */
using UnityEngine;

namespace markup.create
{

    public class BubbleWithData
    {
        readonly BubbleHolder bubbleHolder;
        Vector3 bubblePos;

        public BubbleWithData(BubbleHolder bubbleHolder, Vector3 bubblePos)
        {
            this.bubbleHolder = bubbleHolder;
            this.bubblePos = bubblePos;
            if (bubbleHolder == null)
            {
                Debug.LogError("not supported");
            }
        }

        public void SetAnimationState(bool v) => bubbleHolder.SetAnimationState(v);
        public void SetVisible(bool v)
        {
            // The position is set before the holder is made visible; hiding leaves the position as
            // it is.
            if (v)
            {
                bubbleHolder.SetPosition(bubblePos);
            }
            bubbleHolder.SetVisible(v);
        }
    }
}
