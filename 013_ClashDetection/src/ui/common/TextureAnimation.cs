/*
 * Cycles the element's normal background through a texture array at a fixed frame rate, but only
 * while playing and while the element is visible and active. The frame comes from global time in
 * Index, not from a running counter, so Play and Stop only reset currentIndex and the flag. Update
 * writes a texture only when the computed frame differs from currentIndex.
 */
using iGUI;
using System;
using System.ComponentModel;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Element))]
    public class TextureAnimation : MonoBehaviour
    {
        [SerializeField]
        protected Texture2D[] textures;

        [SerializeField]
        protected int currentIndex;

        [SerializeField]
        protected float framesPerSecond = 24;

        /// <summary>
        /// Starts playback in Start, after Awake has found the element.
        /// </summary>
        [SerializeField]
        protected bool autoStart;

        private Element holder;

        [DefaultValue(false)]
        public bool Active { get; private set; }

        public void Play()
        {
            currentIndex = 0;
            Active = true;
        }

        public void Stop()
        {
            Active = false;
            currentIndex = 0;
        }

        protected virtual void Awake()
        {
            holder = GetComponent<Element>();
        }

        protected virtual void Start()
        {
            if (autoStart)
            {
                Play();
            }
        }

        protected virtual void Update()
        {
            if (!Active || !iGUIHelper.IsVisible(holder) || !holder.Active)
            {
                return;
            }

            int index = Index;
            if (currentIndex != index)
            {
                currentIndex = index;
                setTexture(currentIndex);
            }
        }

        /// <summary>
        /// An index past the end of the array is ignored rather than thrown.
        /// </summary>
        private void setTexture(int index)
        {
            if (index < textures.Length)
            {
                holder.Style.normal.background = textures[index];
            }
        }

        /// <summary>
        /// Maps time onto 0..Length and takes the floor, so every frame is shown for equal time;
        /// e.g. 4 textures at 24 fps, time 0.1 gives Repeat(2.4, 4) = 2.4, index 2. An empty array
        /// makes the length 0.
        /// </summary>
        protected virtual int Index
        {
            get
            {
                return Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length));
            }
        }
    }
}
