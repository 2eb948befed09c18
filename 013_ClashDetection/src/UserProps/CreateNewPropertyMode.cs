/*
 * Creates a new user property in a chosen category without writing any entity values, so no value
 * picker is used. The user picks a category, types a name and then picks a data type. Each step
 * resets the steps after it. AllowCommitChanges is computed live from picker state, including a
 * duplicate-name check against the properties loaded for the current category.
 * OnUserSelectionChanged tells the host to re-read it. TryCommitChanges passes the property
 * picker's value and the data type to DataUtil.TryCreateNewProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim;
using static aux.UserText;
using static vim.StatActionType;
using static ralveto.db.AttribBase;


namespace UserProps
{
    public class CreateNewPropertyMode : IMode
    {
        public event Action OnUserSelectionChanged;

        private UserCategoryPicker categoryPicker;
        private UserPropertyPicker propertyPicker;
        private DataTypePicker dataTypePicker;
        private ZText finalErrorLabel;

        private List<CategoryData> existingCategories;
        /// <summary>
        /// Null until a category is first picked, which makes HasPropWithSameName false until then.
        /// </summary>
        private List<BasePropertyData> existingProperties;
        
        public string CommitBtnCaption => OK;
        public string TitleCaption => CreateNewUserProperty;
        public string CreateAnotherCaption => CreateAnotherUserProperty;
        public bool AllowCreateAnother => true;
        
        /// <summary>
        /// Example: category "Fire", typed name "Rating", a data type chosen, and no "Rating"
        /// already in "Fire" gives true. If "Rating" already exists, the result is false.
        /// </summary>
        public bool AllowCommitChanges => 
            categoryPicker.Value != null && !string.IsNullOrEmpty(propertyPicker.InputValue) && 
            dataTypePicker.Value != default && !HasPropWithSameName;

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so "rating" does not clash with
        /// "Rating".
        /// </summary>
        private bool HasPropWithSameName => 
            existingProperties != null && existingProperties.Any(x => x.Caption == propertyPicker.InputValue);
        
        public CreateNewPropertyMode(UserCategoryPicker categoryPicker, UserPropertyPicker propertyPicker, 
            DataTypePicker dataTypePicker, ZText finalErrorLabel)
        {
            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.finalErrorLabel = finalErrorLabel;
        }
        
        
        public IMode CreateCopyWithSameInitialData()
        {
            return new CreateNewPropertyMode(categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel);
        }

        public void Activate()
        {
            //make sure assets are active
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);
            
            //load existing categories
            existingCategories = DataUtil.LoadCategories(out string err);
            // On error the picker shows the message, but InitList below still runs with whatever
            // LoadCategories returned.
            if (!string.IsNullOrEmpty(err))
            {
                categoryPicker.SetError(err);
            }
            
            //prepare category picker
            categoryPicker.InitList(existingCategories);
            categoryPicker.SetInteractable(true);
            
            //prepare property picker and value picker
            propertyPicker.SetInteractable(false);
            
            //prepare datatype and valueType pickers
            dataTypePicker.Interactable = false;
            
            //subscribe to onUserSelectionChanged pickers
            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
            dataTypePicker.OnValueChanged += DataTypePicker_OnValueChanged;
        }

        public void Deactivate()
        {
            //disable shown things so the property can be re-used
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);
            
            //make pickers clear their data
            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
            
            //unsubscribe from pickers
            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;
            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;
            dataTypePicker.OnValueChanged -= DataTypePicker_OnValueChanged;
        }
        
        public bool TryCommitChanges()
        {
            // Creation reads propertyPicker.Value, while the commit checks above read InputValue.
            bool success  = DataUtil.TryCreateNewProperty(propertyPicker.Value, dataTypePicker.Value, out var err);
            
            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = err;
            
            // No object count is sent, since no entities are involved.
            Statistics.AddStat(UserPropCreateNew);
            return success;
        }
        
        private void RefreshExistingPropertiesList()
        {
            // Loaded for categoryPicker.Value. On error only the message is shown, and
            // existingProperties keeps whatever was returned.
            existingProperties = DataUtil.LoadProperties(categoryPicker.Value, out string err);
            
            if (!string.IsNullOrEmpty(err))
            {
                propertyPicker.SetError(err);
            }
        }

        private void CategoryPicker_OnValueChanged()
        {
            var category = categoryPicker.Value;

            propertyPicker.SetCurrentCategory(category);
            // Each category change wipes the typed name and the data type.
            propertyPicker.Clear();
            propertyPicker.SetInteractable(category != null);

            dataTypePicker.Clear();
            dataTypePicker.Interactable = false;
            
            // Reloaded so the duplicate check uses names from the newly picked category.
            RefreshExistingPropertiesList();
            
            OnUserSelectionChanged?.Invoke();
        }

        private void PropertyPicker_OnValueChanged()
        {
             // Runs on every name change. A null error clears a message shown earlier.
             CheckForSameNameError();
             
             // Editing the name resets the data type and unlocks its picker.
             dataTypePicker.Clear();
             dataTypePicker.Interactable = true;

             OnUserSelectionChanged?.Invoke();
        }
        
        private void DataTypePicker_OnValueChanged()
        {
            OnUserSelectionChanged?.Invoke();
        }

        private void CheckForSameNameError()
        {
            string err = null;

            if (HasPropWithSameName)
            {
                err = string.Format(UserPropertyAlreadyExistsFormat, propertyPicker.InputValue);
            }

            propertyPicker.SetError(err);
        }
    }
}
