/*
 * Holds Inspector references to the clash test toolbar's buttons, toggle and dropdown; other code
 * reads these fields to wire up actions.
 */
using AppProfiler;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.TestPanel
{
    public class ClashTestToolbar : MonoBehaviour
    {
        public Button ButtonCreateClashTest;

        public Button ButtonCheckout;

        public Button ButtonRelinquish;

        public Button ButtonRunTest;

        public Button ButtonSyncWithIT;

        public Button ButtonRunTestAndSyncWithIT;

        /// <summary>
        /// The Header attribute only groups the following field under a DEV label in the Inspector.
        /// </summary>
        [Header("DEV")]
        public ToggleButton6 ToggleClashTestSettings;

        public DropdownButton DropdownButtonMore;
    }
}
