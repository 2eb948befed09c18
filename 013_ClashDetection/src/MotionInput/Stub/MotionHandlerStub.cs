/*
 * Logs every ray raised by an optional plain motion source and by an optional continuous one,
 * labelling the start, move and stop events.
 */
using UnityEngine;

namespace MotionInput.Stub
{
    public sealed class MotionHandlerStub : MonoBehaviour
    {
        public MotionBase motion;
        public ContinuousMotionBase continuousMotion;

        private void Awake()
        {
            // Either source may be left unassigned, and the Unity bool check subscribes only the
            // assigned ones.
            if (motion)
            {
                motion.MotionEvent += Motion_MotionEvent;
            }

            if (continuousMotion)
            {
                continuousMotion.MotionEvent += ContinuousMotion_MotionEvent;
                continuousMotion.MotionStartEvent += ContinuousMotion_MotionStartEvent;
                continuousMotion.MotionStopEvent += ContinuousMotion_MotionStopEvent;
            }
        }

        private void ContinuousMotion_MotionStopEvent(object sender, RayRef e)
        {
            Debug.Log("Continuous motion STOP " + e.ray);
        }

        private void ContinuousMotion_MotionStartEvent(object sender, RayRef e)
        {
            Debug.Log("Continuous motion START " + e.ray);
        }

        private void ContinuousMotion_MotionEvent(object sender, RayRef e)
        {
            Debug.Log("Continuous motion " + e.ray);
        }

        private void Motion_MotionEvent(object sender, RayRef e)
        {
            // Plain motion events are logged as the bare ray.
            Debug.Log(e.ray);
        }
    }
}
