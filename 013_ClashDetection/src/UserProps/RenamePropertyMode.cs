/*
 * Renames one user property. The constructor wraps the given UserAttrib into UserPropertyData.
 * Activate shows the category, property and data type pickers, with only the property name
 * editable and focused. It then loads that category's properties for a duplicate check. Each name
 * edit recomputes AllowCommitChanges, sets or clears the picker error and raises
 * OnUserSelectionChanged. TryCommitChanges calls DataUtil.TryRenameProperty with the original
 * property and the typed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using ralveto.db;
using vim;
using static aux.UserText; 
using static vim.StatActionType;


namespace UserProps
{
    public class RenamePropertyMode : IMode
    {
        public event Action OnUserSelectionChanged;

        public string CommitBtnCaption => Rename;
        public string TitleCaption => RenameUserProperty;
        public string CreateAnotherCaption => string.Empty;
        public bool AllowCreateAnother => false;
        /// <summary>
        /// Stays false until the first edit, since Activate does not set it.
        /// </summary>
        public bool AllowCommitChanges { get; private set; }
        
        private UserPropertyData initialProperty;
        private UserCategoryPicker categoryPicker;
        private UserPropertyPicker propertyPicker;
        private DataTypePicker dataTypePicker;
        private ZText finalErrorLabel;
        
        /// <summary>
        /// Loaded once in Activate for the property's own category, so duplicates are checked only
        /// within that category.
        /// </summary>
        private List<BasePropertyData> existingProperties;

        public RenamePropertyMode(UserAttrib attrib, 
            UserCategoryPicker categoryPicker, UserPropertyPicker propertyPicker, DataTypePicker dataTypePicker, 
            ZText finalErrorLabel)
        {
            initialProperty = new UserPropertyData(attrib);
            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.finalErrorLabel = finalErrorLabel;
        }

        public IMode CreateCopyWithSameInitialData()
        {
            // The copy is rebuilt from the original attribute, not the typed name.
            return new RenamePropertyMode(initialProperty.UserAttribute, categoryPicker, 
                propertyPicker, dataTypePicker, finalErrorLabel);
        }

        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);
            
            categoryPicker.SetInteractable(false);
            categoryPicker.SetValue(initialProperty.Category);
            
            // The property picker gets its category before its value.
            propertyPicker.SetCurrentCategory(initialProperty.Category);
            propertyPicker.SetValue(initialProperty);
            propertyPicker.SetInteractable(true);

            propertyPicker.SetOverrideTitle(PropertyName);
            propertyPicker.SetPlaceholderAvailable(false);
            propertyPicker.ForceFocusInput();
            
            dataTypePicker.Interactable = false;
            dataTypePicker.SetValue(initialProperty.ValueType);

            existingProperties = DataUtil.LoadProperties(initialProperty.Category, out string err);
            if(!string.IsNullOrEmpty(err))
            {
                propertyPicker.SetError(err);
            }

            // Attached last, so the setup calls above do not trigger the duplicate check.
            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);
            
            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;
            
            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
        }
        
        public bool TryCommitChanges()
        {
            bool success = DataUtil.TryRenameProperty(initialProperty, propertyPicker.InputValue, out var err);

            // The label is shown only on failure. Statistics are recorded either way.
            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = err;
            
            Statistics.AddStat(UserPropRenameProp);
            return success;
        }
        
       private void PropertyPicker_OnValueChanged()
        {
           string err = string.Empty;
           // Example with initial "Rating": typing "Rating" or clearing the input disables commit
           // without an error. "Score" enables it unless the category already has "Score".
           AllowCommitChanges = !string.IsNullOrEmpty(propertyPicker.InputValue) && propertyPicker.InputValue!= initialProperty.Caption;
           // The list still holds this property under its old name, but that case is already
           // excluded by the caption check above.
           if (AllowCommitChanges && existingProperties.Any(x => x.Caption == propertyPicker.InputValue))
           {
               AllowCommitChanges = false;
               err = string.Format(UserPropertyAlreadyExistsFormat, propertyPicker.InputValue);
           }
           
            // An empty string clears any earlier duplicate message.
            propertyPicker.SetError(err);
            finalErrorLabel.gameObject.SetActive(false);
            
            OnUserSelectionChanged?.Invoke();
        }
    }
}
