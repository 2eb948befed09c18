/*
 * Internal contract for objects that accept a float width and x position.
 */
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
    internal interface IHasWidthAndPosition
    {
        void SetWidth(float w);
        void SetPosition(float x);
    }
}
