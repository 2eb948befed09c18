/*
 * Drop-down made of an expand button Area and a RadioGroup whose Area is enabled only while
 * Expanded. Clicking the button toggles Expanded after 0.2 s; clicking an item or clicking outside
 * collapses it. Expansion and selection changes only set a pending flag, which LateUpdate turns
 * into at most one Refresh per frame while the combo box is visible.
 */
using UnityEngine;
using System.Collections;

namespace ui.common {
    [RequireComponent(typeof(Area))]
    public class ComboBox : MonoBehaviour {

        [SerializeField]
        protected Area expandButton;
        [SerializeField]
        RadioGroup itemsGroup;
        /// <summary>
        /// The Area on this GameObject; the IInteractable setters forward to it.
        /// </summary>
        Area Container;

        public event System.Action<bool> OnExpandedChanged;
        bool _expanded;
        
        public bool Expanded {
            get {
                return _expanded;
            }
            set {
                if (_expanded == value)
                    return;

                _expanded = value;
                if (OnExpandedChanged != null)
                    OnExpandedChanged(_expanded);
            }
        }

        public RadioGroup Items { get { return itemsGroup; } }

        protected virtual void Awake() {
            this.Container = GetComponent<Area>();
        }

        public bool IsVisible {
            get {
                return UIHelper.IsVisible(transform);
            }
        }
        
        protected virtual void Start() {
            // Empty handlers make the items Area count as having click handlers, so it queues
            // presses on itself.
            itemsGroup.Holder.clickCallback += () => { };
            itemsGroup.Holder.clickCallbackWithDetails += (details) => { };
            itemsGroup.Holder.doubleClickCallback += () => { };
            itemsGroup.Holder.OnExternalClick += () => {
                // The items Area reports any press outside its rect; IsExternalClick also rules
                // out presses on the expand button, which toggles by itself.
                if(IsExternalClick)
                    Expanded = false;
            };
            itemsGroup.OnItemWasClicked += (id) => {
                Expanded = false;
            };
            itemsGroup.OnSelectedItemWasChanged += (id) => {
                FireRefreshRequest();
            };
            this.expandButton.clickCallback += () => StartCoroutine(ToggleWithDelay(0.2f));
            OnExpandedChanged += (expanded) => {
                FireRefreshRequest();
            };
        }

        #region IInteractable

        /// <summary>
        /// Set-only forwarding to the container Area.
        /// </summary>
        public virtual bool Interactable {
            set {
                Passive = !value;
            }
        }
        public bool Passive {
            set {
                this.Container.Passive = value;
            }
        }
        public bool Blocked {
            set {
                this.Container.Blocked = value;
            }
        }


        #endregion IInteractable

        System.Collections.IEnumerator ToggleWithDelay(float delay = 0f) {
            yield return new WaitForSeconds(delay);
            Expanded = !Expanded;
        }
        public void Repaint() {
            Refresh();
        }
        protected virtual void Refresh() {
            itemsGroup.Holder.setEnabled(Expanded);
            itemsGroup.FireRefreshRequest();
        }

        bool doesNeedRefrsh = false;
        /// <summary>
        /// Only marks a refresh; LateUpdate performs it.
        /// </summary>
        public void FireRefreshRequest() {
            doesNeedRefrsh = true;
        }
        /// <summary>
        /// False when neither the left nor right button went down this frame or the middle one did,
        /// when there is no current IMGUI event, or when the pointer is over the items or the
        /// expand button.
        /// </summary>
        protected virtual bool IsExternalClick {
            get {
                if (!Input.GetMouseButtonDown(0) && 
                    !Input.GetMouseButtonDown(1) || 
                    Input.GetMouseButtonDown(2))
                    return false;
                if (Event.current == null)
                    return false;

                if (this.Items.Holder.rect.Contains(Event.current.mousePosition))
                    return false;

                if (this.expandButton.rect.Contains(Event.current.mousePosition))
                    return false;

                return true;
            }
        }
        /// <summary>
        /// A hidden combo box keeps the flag set until it becomes visible.
        /// </summary>
        protected virtual void LateUpdate() {
            if (!this.IsVisible)
                return;

            if (doesNeedRefrsh) {
                doesNeedRefrsh = false;
                Refresh();
            }
        }
    }
}
