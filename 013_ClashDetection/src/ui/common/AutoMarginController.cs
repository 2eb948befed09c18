/*
 * Sets the Area's margin to its own base margin plus the sizes of neighbouring Areas: widths of
 * the left and right modifiers, heights of the top and bottom ones. It recalculates on Start and
 * whenever any listed Area fires OnRectDidRefresh, subscribing in OnEnable and unsubscribing in
 * OnDisable. All four arrays must be non-null for the loops.
 */
using UnityEngine;
using ui.common;

namespace ui.common {
    [RequireComponent(typeof(Area))]
    public class AutoMarginController : MonoBehaviour {
        [SerializeField]
        private RectOffset ownMargin;
        [SerializeField]
        Area[] leftMarginModifiers;
        [SerializeField]
        Area[] rightMarginModifiers;
        [SerializeField]
        Area[] topMarginModifiers;
        [SerializeField]
        Area[] botMarginModifiers;

        Area holder;

        void Awake() {
            holder = GetComponent<Area>();
        }
        void Start() {
            Refresh();
        }
        void OnEnable() {
            if (holder == null) {
                holder = GetComponent<Area>();
            }
            foreach (var item in this.leftMarginModifiers) {
                item.OnRectDidRefresh += Refresh;
            }
            foreach (var item in this.rightMarginModifiers) {
                item.OnRectDidRefresh += Refresh;
            }
            foreach (var item in this.topMarginModifiers) {
                item.OnRectDidRefresh += Refresh;
            }
            foreach (var item in this.botMarginModifiers) {
                item.OnRectDidRefresh += Refresh;
            }
        }
        
        void OnDisable() {
            foreach (var item in this.leftMarginModifiers) {
                item.OnRectDidRefresh -= Refresh;
            }
            foreach (var item in this.rightMarginModifiers) {
                item.OnRectDidRefresh -= Refresh;
            }
            foreach (var item in this.topMarginModifiers) {
                item.OnRectDidRefresh -= Refresh;
            }
            foreach (var item in this.botMarginModifiers) {
                item.OnRectDidRefresh -= Refresh;
            }
        }

        /// <summary>
        /// Works on a copy so ownMargin is never changed. E.g. ownMargin.left 10 with left areas 40
        /// and 25.5 wide gives 10 + 40 + 25 = 75, since each width is cast to int.
        /// </summary>
        void Refresh() {

            var rect = new RectOffset(ownMargin.left, ownMargin.right, ownMargin.top, ownMargin.bottom);
            foreach (var item in this.leftMarginModifiers) {
                rect.left += (int)item.positionAndSize.width;
            }
            foreach (var item in this.rightMarginModifiers) {
                rect.right += (int)item.positionAndSize.width;
            }
            foreach (var item in this.topMarginModifiers) {
                rect.top += (int)item.positionAndSize.height;
            }
            foreach (var item in this.botMarginModifiers) {
                rect.bottom += (int)item.positionAndSize.height;
            }
            holder.setMargin(rect);
        }
    }

}
