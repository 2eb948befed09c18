/*
 * Base for behaviours sitting beside an Area that cache it as Holder; Awake fills it and
 * OnValidate refills it in the editor when it is missing.
 */
using UnityEngine;

namespace ui.common {
    [RequireComponent(typeof(Area))]
    public abstract class AreaController : MonoBehaviour {

        public Area Holder { get; protected set; }

        protected virtual void Awake() {
            Initialize();
        }
        protected virtual void Initialize() {
            Holder = GetComponent<Area>();
        }
        protected virtual void Start() {
        }
        protected virtual void OnValidate() {
            if(Holder == null)
                Initialize();
        }
    }
}
