/*
 * Gallery mode used while the gallery is hidden; it is not persistent, and showing or disposing it
 * does nothing.
 */
using UnityEngine;

namespace cde {
    public class MinimizedMode : ICdeGalleryMode {
        public bool IsPersistent {
            get => false;
        }

        public void Dispose() {

        }

        public void ShowIn(CdeGalleryUI ui) {

        }
    }
}
