/*
 * Base for motion sources that report a gesture as start, ongoing and stop rays, and that can be
 * told to cancel a gesture in progress.
 */
using System;

namespace MotionInput
{
    public abstract class ContinuousMotionBase : MotionBase
    {
        public abstract event EventHandler<RayRef> MotionStartEvent;
        public abstract event EventHandler<RayRef> MotionStopEvent;

        public abstract void CancelMotion();
    }
}
