/*
 * Texture animation that runs its frames forward and back, holding the first and last frames for
 * set pauses at each turn.
 */
using System;
using UnityEngine;

namespace ui.common
{
    public sealed class PingPongTextureAnimation : TextureAnimation
    {
        [NonSerialized]
        private int startPauseBuffer;

        [NonSerialized]
        private int endPauseBuffer;

        [NonSerialized]
        private int framesCount;

        [SerializeField]
        private float startPauseInterval;

        [SerializeField]
        private float endPauseInterval;

        protected override void Start()
        {
            // Each pause is halved because the ping-pong crosses its buffer twice in a row, once
            // toward the turn and once back.
            startPauseBuffer = Convert.ToInt32(startPauseInterval * framesPerSecond * 0.5f);
            endPauseBuffer = Convert.ToInt32(endPauseInterval * framesPerSecond * 0.5f);
            framesCount = textures.Length + startPauseBuffer + endPauseBuffer;

            base.Start();
        }

        protected override int Index
        {
            get
            {
                // Example: 8 textures at 10 fps with a 1 s start pause give a buffer of 5 and 13
                // counts; a count of 3 gives frame 0 and a count of 10 gives frame 4.
                return Convert.ToInt32(Mathf.Clamp(Mathf.PingPong(
                    Time.time * framesPerSecond, framesCount) - startPauseBuffer - 1f, 0, textures.Length - 1));
            }
        }
    }
}
