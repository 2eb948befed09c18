/*
 * Fades a Graphic's alpha through a serialized list of segments, each with a duration and a target
 * alpha. Awake records the starting alpha and sums the durations. The animation then drives an
 * integer time from 0 to that sum, and UpadateAlpha turns each time into an alpha by interpolating
 * within the segment that contains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Graphic))]
    public sealed class TransparencyAnimation5 : Animatable5
    {
        [Serializable]
        private struct Sequence
        {
            public int duration;
            public float alpha;
        }

        [SerializeField]
        private List<Sequence> sequences;

        private const int start = 0;
        private int end;
        private Graphic holder;
        private float startAlpha;

        private void AnalizeData()
        {
            end = sequences.Sum(sequence => sequence.duration);
            // The summed durations are divided by 1000 for animationTime, so segments totalling
            // 1500 give 1.5.
            animationTime = end/1000f;
        }

        [ContextMenu("Animate")]
        private void StartAnimation()
        {
            AnimationState = AnimationStateEnum.ReadyToStart;
        }

        private float GetAlpha(int time)
        {
            time = Mathf.Clamp(time, 0, end);

            int current_time = 0;
            // The first segment starts from the graphic's alpha captured in Awake.
            float current_alpha = startAlpha;

            foreach (var sequence in sequences)
            {
                current_time += sequence.duration;
                // Segments that end before the time are passed over, and their alpha becomes the
                // start of the next one.
                if (time > current_time)
                {
                    current_alpha = sequence.alpha;
                }
                else
                {
                    // percent is the fraction of this segment elapsed; with segments (200, 1) and
                    // (300, 0), time 350 gives (350 - 500 + 300) / 300 = 0.5 and alpha 0.5.
                    var percent = (float)(time - current_time + sequence.duration) / sequence.duration;
                    return Mathf.Lerp(current_alpha, sequence.alpha, percent) ;
                }
            }

            // Time is clamped to end, so the last segment always returns; this line is reached
            // only with no segments.
            return Alpha;
        }

        protected override object From
        {
            get
            {
                return start;
            }
        }

        protected override object Target
        {
            get
            {
                return end;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            holder = GetComponent<Graphic>();
            startAlpha = Alpha;
            onUpdateName = "UpadateAlpha";
            easeType = iTween.EaseType.linear;

            AnalizeData();
        }

        private void UpadateAlpha(int t)
        {
            if (sequences.Count == 0)
            {
                return;
            }

            Alpha = GetAlpha(t);
        }

        private float Alpha
        {
            get
            {
                return holder.color.a;
            }

            set
            {
                Color color = holder.color;
                color.a = value;
                holder.color = color;
            }
        }

        protected override void SetFrom()
        {
            UpadateAlpha(start);
        }

        protected override void SetTarget()
        {
            UpadateAlpha(end);
        }

        public override void Reset()
        {
            base.Reset();
        }
    }
}
