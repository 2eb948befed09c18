/*
 * Shows a rule body where the user picks a category and a property through a
 * CategoryAndPropertyPickers component. Awake initializes the pickers with the Panels3D
 * singleton's data source and re-raises their user selection changes as OnSelectionChanged.
 * Refresh pushes an attribute, or nothing, into the pickers, and SetInteractable toggles both
 * picker buttons along with the base element.
 */
using ralveto.db;
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{
    public class SamePropertiesRuleElement : RuleBodyBaseElement
    {
        public event Action OnSelectionChanged;

        /// <summary>
        /// Null while no property is picked; otherwise the attribute of the picked property.
        /// </summary>
        public AttribBase CurrentAttrib => (categoryAndPropertyPickers.currentProperty == null) ? null : categoryAndPropertyPickers.currentProperty.Attribute;

        [SerializeField]
        private CategoryAndPropertyPickers categoryAndPropertyPickers = default;
        [SerializeField]
        private Button buttonCategoryPicker = default;
        [SerializeField]
        private Button buttonPropertyPicker = default;

        protected override void Awake()
        {
            base.Awake();
            this.categoryAndPropertyPickers.OnUserChangedSelection += () =>
            {
                OnSelectionChanged?.Invoke();
            };
            this.categoryAndPropertyPickers.Init(LSingleton<Panels3D>.Instance.dataSource);
        }

        public void Refresh(AttribBase attr)
        {
            // A null attribute clears both pickers. Otherwise the category is built from the
            // attribute's category name and display name, and the property from the attribute
            // itself.
            if (attr == null)
            {
                categoryAndPropertyPickers.SetData(null, null);
            }
            else
            {
                var categoryName = new PropertyCondition.NameType(attr.category_name, attr.category_display_name);
                categoryAndPropertyPickers.SetData(new CategoryData(categoryName),
                                                    new PropertyData(attr));
            }
        }

        public override void SetInteractable(bool value)
        {
            base.SetInteractable(value);
            buttonCategoryPicker.interactable = value;
            buttonPropertyPicker.interactable = value;
        }
    }
}
