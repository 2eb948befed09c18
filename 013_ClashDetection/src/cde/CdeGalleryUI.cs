/*
 * Unity component that owns the gallery canvas and the two mode views. Visible reads and writes
 * the canvas's enabled flag directly. Each ShowMode overload hands its matching view to a mode, so
 * the mode drives that view. Hotkey input is passed to a queue that both views are registered in.
 */
using UnityEngine;
using input2;
using input2.tools;
using cde.homefolder;
using cde.maingallery;

namespace cde {
    /// <summary>
    /// Acts as a toggle consumer whose active state follows canvas visibility.
    /// </summary>
    public class CdeGalleryUI : MonoBehaviour, IToggleConsumer {
        [SerializeField] private Canvas canvas = null;
        [SerializeField] private HomeFolderModeView homeFolderModeView = null;
        [SerializeField] private MainGalleryModeView mainGalleryModeView = null;

        public bool Visible {
            get => canvas.enabled;
            set => canvas.enabled = value;
        }

        ConsumersQueueAll queue;

        void Start() {
            InitHotkeys();
        }

        public void ShowMode(HomeFolderMode homeFolderMode) {
            homeFolderMode.Activate(homeFolderModeView);
        }

        public void ShowMode(MainGalleryMode mainGalleryMode) { 
            mainGalleryMode.Activate(mainGalleryModeView);
        }


        bool IToggleConsumer.IsActive {
            get => this.Visible;
        }

        /// <summary>
        /// Runs from Start, so the views must be assigned in the inspector by then.
        /// </summary>
        void InitHotkeys() {
            queue = new ConsumersQueueAll("CDE Gallery UI", true);
            queue.Register(homeFolderModeView);
            queue.Register(mainGalleryModeView);
        }

        /// <summary>
        /// Input that arrives before Start has built the queue is ignored.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData) {
            if(queue != null) {
                queue.Consume(inputData);
            }
        }

        void IConsumer.Fill(Input2Log log) {
            queue.Fill(log);
        }
    }
}
