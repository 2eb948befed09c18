/*
 * A popup where the user picks a property; the picked attribute is handed to the callback given to
 * Show. Show clears the picker, stores the callback and opens the popup. OK invokes the callback
 * with the picked attribute, while cancel discards the callback without calling it. The OK button
 * is enabled only while a property is picked.
 */
using System;
using ralveto.db;

namespace ClashDetection {
    public class SelectPropertyPopup : GroupingPopupComponents.PopupBase {
        public static SelectPropertyPopup Instance => aux.Singleton<SelectPropertyPopup>.Instance;
        protected override GroupingPopupComponents.PopupBaseView baseView => view;
        [UnityEngine.SerializeField] SelectPropertyPopupView view;
        Action<AttribBase> callback;

        protected override void Awake() {
            base.Awake();
            var dataSource = aux.LSingleton<Panels3D>.Instance.dataSource;
            view.CategoryAndPropPicker.Init(dataSource);
            view.CategoryAndPropPicker.OnUserChangedSelection += RefreshOkButtonIsInteractable;
        }

        public void Show(Action<AttribBase> callback) {
            this.callback = callback;
            view.CategoryAndPropPicker.SetData(null, null);
            RefreshOkButtonIsInteractable();
            SetIsActive(true);
        }

        protected override void OnCloseWithCancelHandler() {
            callback = null;
            SetIsActive(false);
        }

        protected override void OnCloseWithOkHandler() {
            // The callback is taken and cleared before it is invoked, so one Show leads to at most
            // one call.
            var callback = this.callback;
            this.callback = null;
            callback?.Invoke(GetAttrib());
            SetIsActive(false);
        }

        void RefreshOkButtonIsInteractable() =>
            view.ButtonOk.interactable = view.CategoryAndPropPicker.currentProperty != null;

        /// <summary>
        /// Returns null when no property is picked.
        /// </summary>
        AttribBase GetAttrib() => view.CategoryAndPropPicker.currentProperty?.Attribute ?? null;

    }
}
