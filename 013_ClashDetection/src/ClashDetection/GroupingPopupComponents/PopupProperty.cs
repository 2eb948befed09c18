/*
 * Singleton popup for choosing a property and an A/B selection for a property grouping rule. Open
 * stores a callback and either resets the picker or loads an existing rule into it; OK stays
 * disabled until a property is picked. Closing with OK or Cancel calls the callback with a Result
 * and then hides the popup; only the OK result carries an attribute and a selection.
 */
using System;
using aux;
using input2;
using UnityEngine;
using ralveto.db;

namespace ClashDetection.GroupingPopupComponents
{
    public class PopupProperty : PopupBase
    {
        /// <summary>
        /// When IsCanceled is true, the other fields keep their defaults.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public AttribBase Attrib;
            public eSelectionABValue SelectionValue;
        }

        public static PopupProperty Instance => Singleton<PopupProperty>.Instance;

        [SerializeField]
        private PopupPropertyView view;
        private Action<Result> callback;

        protected override PopupBaseView baseView => view;

        protected override void Awake()
        {
            base.Awake();
            // The radio group options are filled before the picker is set up and subscribed.
            GroupingPopupHelper.FillRadioGroupAsABSelectionGroup(view.ABRadioGroup);
            var dataSource = LSingleton<Panels3D>.Instance.dataSource;
            view.CategoryAndPropPicker.Init(dataSource);
            view.CategoryAndPropPicker.OnUserChangedSelection += OnPropertyPickerValueChangedHandler;
        }
        
        public void Open(Action<Result> callback)
        {
            this.callback = callback;
            // A new rule starts at option 0; the edit overload selects the rule's enum cast to
            // int, and OK casts the radio value back, so option indexes must line up with
            // eSelectionABValue.
            view.ABRadioGroup.Select(0);
            SetAttrib(null);
            SetIsActive(true);
        }

        public void Open(PropertyGroupingRule group, Action<Result> callback)
        {
            this.callback = callback;
            view.ABRadioGroup.Select((int)group.SelectionABValue);
            SetAttrib(group.Attrib);
            SetIsActive(true);
        }

        private void SetAttrib(AttribBase attr)
        {
            if (attr == null)
            {
                view.CategoryAndPropPicker.SetData(null, null);
                view.ButtonOk.interactable = false;
            }
            else
            {
                // Builds the category key from the attribute's category name and display name for
                // the picker.
                var catNameType = new ralveto.Project.Props5.Search.PropertyCondition.NameType(attr.category_name, attr.category_display_name);
                view.CategoryAndPropPicker.SetData(new CategoryData(catNameType), new PropertyData(attr));
                view.ButtonOk.interactable = true;
            }
        }
        
        private void OnPropertyPickerValueChangedHandler()
        {
            // OK is enabled only while the picker has a current property.
            view.ButtonOk.interactable = view.CategoryAndPropPicker.currentProperty != null;
        }

        protected override void OnCloseWithCancelHandler()
        {
            var result = new Result
            {
                IsCanceled = true
            };
            // The callback runs before the popup hides.
            callback?.Invoke(result);
            SetIsActive(false); 
        }

        protected override void OnCloseWithOkHandler()
        {
            // Attrib is null if the picker has no current property.
            var result = new Result
            {
                IsCanceled = false,
                SelectionValue = (eSelectionABValue)view.ABRadioGroup.Value,
                Attrib = view.CategoryAndPropPicker.currentProperty?.Attribute
            };
            callback?.Invoke(result);
            SetIsActive(false);
        }
    }
}
