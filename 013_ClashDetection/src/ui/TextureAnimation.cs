using UnityEngine;

namespace ui
{
    /// <summary>
    /// Cycles the button's normal background through the textures while playing.
    /// </summary>
    [RequireComponent(typeof(iGUIButtonExtended))]
    public class TextureAnimation : MonoBehaviour
    {
        public Texture2D[] textures;
        /// <summary>
        /// Frames per second; 0.5 moves to the next frame every two seconds.
        /// </summary>
        public float framesPerSecond = 0.5f;

        private int currentIndex = -1;
        private iGUIButtonExtended holder;

        [System.ComponentModel.DefaultValue(false)]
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

        private void Awake()
        {
            holder = GetComponent<iGUIButtonExtended>();
            currentIndex = 0;
        }

        private void Update()
        {
            if (!Active)
            {
                return;
            }

            // Stays on the current frame while the button is disabled, passive or blocked.
            if (!holder.enabled || holder.Passive || holder.Blocked)
            {
                return;
            }

            // Uses global time, so Play does not restart the cycle. Repeating over Length and
            // taking the floor shows every texture for equal time: with 4 textures the index runs
            // 0..3 over 4 units of time.
            int nextIndex = Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length));
            if (currentIndex != nextIndex)
            {
                currentIndex = nextIndex;
                setTexture(currentIndex);
            }
        }

        private void setTexture(int index)
        {
            // Guards against an index beyond the texture array.
            if (index < textures.Length)
            {
                holder.style.normal.background = textures[index];
            }
        }

    }
}
