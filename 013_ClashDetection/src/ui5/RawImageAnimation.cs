/*
 * Plays a sequence of textures on a RawImage by animating an integer index from 0 to the last
 * texture with linear easing and looping. IsActive decides both whether the animation runs and
 * whether the image is drawn. With autoStart set, it plays while the object is enabled and stops
 * when it is disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(RawImage))]
    public sealed class RawImageAnimation : Animatable5
    {
        [Header("Common")]
        [SerializeField]
        private RawImage holder;

        [Header("Textures data")]
        [SerializeField]
        private bool autoStart;

        [SerializeField]
        private Texture2D[] textures;

        protected override void Awake()
        {
            base.Awake();

            if (holder == null)
            {
                holder = GetComponent<RawImage>();
            }

            // setTexture is named as the update target; it takes the int index that the From and
            // Target values describe.
            onUpdateName = "setTexture";
            easeType = iTween.EaseType.linear;
            loopType = iTween.LoopType.loop;
        }

        private void Start()
        {
            Repaint();
        }

        private void OnEnable()
        {
            if (autoStart)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            if (autoStart)
            {
                Stop();
            }
        }

        public override bool IsActive
        {
            get
            {
                return base.IsActive;
            }

            set
            {
                // Repaint runs only when the value really changes.
                if (IsActive == value)
                {
                    return;
                }

                base.IsActive = value;
                Repaint();
            }
        }

        public void Play()
        {
            IsActive = true;
        }

        public void Stop()
        {
            IsActive = false;
        }

        private int FromIndex
        {
            get
            {
                return 0;
            }
        }

        private int TargetIndex
        {
            get
            {
                return textures.Length - 1;
            }
        }

        protected override object From
        {
            get
            {
                return FromIndex;
            }
        }

        protected override object Target
        {
            get
            {
                return TargetIndex;
            }
        }

        /// <summary>
        /// Both are empty, so starting or finishing does not jump to a texture; only setTexture
        /// changes it.
        /// </summary>
        protected override void SetFrom()
        {
        }

        protected override void SetTarget()
        {
        }

        private void setTexture(int index)
        {
            // Indexes at or past the array's length are ignored, leaving the last shown texture.
            if (index < textures.Length)
            {
                holder.texture = textures[index];
            }
        }

        private void Repaint()
        {
            // The image is hidden whenever the animation is inactive.
            holder.enabled = IsActive;
        }
    }
}
