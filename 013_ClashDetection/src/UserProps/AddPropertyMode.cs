/*
 * Drives a dialog that sets a user property's value on a list of entities, creating the property
 * first when the chosen one does not exist yet. Activate loads categories into the picker and
 * subscribes to the four pickers' change events. Picking a category reloads its properties and
 * resets the data type and value. Picking a property either fixes the data type, for an existing
 * PropertyData, or lets the user choose one. Every later change raises OnUserSelectionChanged so
 * the host can re-read AllowCommitChanges. Deactivate hides, unsubscribes and clears the shared
 * pickers so another mode can reuse them.
 */
using System;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using Random = UnityEngine.Random;
using static aux.UserText; 
using static vim.StatActionType;
using static ralveto.db.AttribBase;


namespace UserProps
{
    public class AddPropertyMode : IMode
    {       
        /// <summary>
        /// The entities whose property value is written on commit. Their count is also sent to
        /// statistics.
        /// </summary>
        private List<EntityID> entities;

        private UserCategoryPicker categoryPicker;
        private UserPropertyPicker propertyPicker;
        private DataTypePicker dataTypePicker;
        private ValuePicker valuePicker;
        private ZText finalErrorLabel;
        
        /// <summary>
        /// Set only when the constructor receives a category name type. Activate preselects it.
        /// </summary>
        private CategoryData initialCategory;
        /// <summary>
        /// Both cached lists are reloaded by the Refresh methods. TryCommitChanges searches them by
        /// caption to find items it has just created.
        /// </summary>
        private List<CategoryData> existingCategories;
        private List<BasePropertyData> existingProperties;

        public string CommitBtnCaption => OK;
        public string TitleCaption => SetUserProperty;
        public string CreateAnotherCaption => SetAnotherUserProperty;
        public bool AllowCreateAnother => true;

        /// <summary>
        /// Category is not tested here. Data type must differ from its default, so an unset type
        /// blocks commit.
        /// </summary>
        public bool AllowCommitChanges => 
            propertyPicker.Value != null && dataTypePicker.Value != default && valuePicker.Value != null;

        public event Action OnUserSelectionChanged;

        /// <summary>
        /// A null categoryNameType opens the dialog with no category chosen and the property picker
        /// locked.
        /// </summary>
        public AddPropertyMode(List<EntityID> entities, UserCategoryPicker categoryPicker, 
            UserPropertyPicker propertyPicker, DataTypePicker dataTypePicker, ValuePicker valuePicker,
            ZText finalErrorLabel, PropertyCondition.NameType categoryNameType = null)
        {
            this.entities = entities;
            
            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.valuePicker = valuePicker;
            this.finalErrorLabel = finalErrorLabel;

            if (categoryNameType != null)
            {
                initialCategory = new CategoryData(categoryNameType);
            }
        }


        public IMode CreateCopyWithSameInitialData()
        {
            // The copy carries the category currently picked, not the original initialCategory, so
            // a follow-up dialog opens on the last used category.
            return new AddPropertyMode(entities, categoryPicker, propertyPicker, dataTypePicker, 
                valuePicker, finalErrorLabel,categoryPicker.Value?.NameType);
        }
        
        public void Activate()
        {
            //make sure assets are active
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);
            valuePicker.gameObject.SetActive(true);
            
            //refresh list of existing categories
            RefreshExistingCategoriesList();
            
            //prepare category picker
            categoryPicker.SetInteractable(true);

            //prepare property picker and value picker
            if (initialCategory == null)
            {
                propertyPicker.SetInteractable(false);
            }
            else
            {
                // SetValue must come before RefreshExistingPropertiesList, because the refresh
                // loads properties for categoryPicker.Value.
                categoryPicker.SetValue(initialCategory);
                RefreshExistingPropertiesList();
                propertyPicker.SetCurrentCategory(initialCategory);
                propertyPicker.SetInteractable(true);
            }
            
            //prepare datatype and valueType pickers
            dataTypePicker.Interactable = false;
            
            //subscribe to onUserSelectionChanged pickers
            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
            dataTypePicker.OnValueChanged += DataTypePicker_OnValueChanged;
            valuePicker.OnValueChanged += ValuePicker_OnValueChanged;
        }

        public void Deactivate()
        {
            //make assets disappear so that when we create another dialog we don't see this one
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            valuePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);
            
            //unsubscribe from events
            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;
            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;
            dataTypePicker.OnValueChanged -= DataTypePicker_OnValueChanged;
            valuePicker.OnValueChanged -= ValuePicker_OnValueChanged;
            
            // Pickers are cleared after the handlers are detached, so any change events from Clear
            // do not reach this mode.
            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
            valuePicker.Clear();
        }
        
        public bool TryCommitChanges()
        {
            // Stays false if property creation fails. err then holds whichever message the last
            // DataUtil call produced.
            bool success = false;
            string err;
            
            CategoryData category = categoryPicker.Value;
            BasePropertyData property = propertyPicker.Value;

            //try to set value for existing property
            if (property is PropertyData existingProperty)
            {
                success = DataUtil.TrySetPropertyValueForItems(entities, existingProperty, valuePicker.Value, out err);
            }
            //otherwise create new prop and set its value
            else if (DataUtil.TryCreateNewProperty(property, dataTypePicker.Value, out err))
            {
                // After creation, the lists are reloaded because the cached category and property
                // objects predate the new property. The category may be new as well.
                RefreshExistingCategoriesList();
                
                // Matching uses the caption captured before the reload. Example: category "Fire"
                // with new property "Rating" is found again under "Fire", then "Rating".
                CategoryData newCategoryPointer = existingCategories.Find(x => x.Caption == category.Caption);
                categoryPicker.SetValue(newCategoryPointer);

                // Must follow the SetValue above, since it loads properties for the newly selected
                // category object.
                RefreshExistingPropertiesList();

                PropertyData newPropertyPointer =
                    existingProperties.Find(x => x.Caption == property.Caption) as PropertyData;

                // If either lookup fails, no value is written and err reports that the selected
                // property was not found.
                if (newCategoryPointer == null || newPropertyPointer == null)
                {
                    err = string.Format(ErrorSettingPropertyValueForItemsFormat, 
                        string.Format(SelectedPropertyNotFoundFormat, property.Caption));
                }
                else
                {
                    success = DataUtil.TrySetPropertyValueForItems(entities, 
                        newPropertyPointer, valuePicker.Value, out err);
                }
            }

            // The label is shown only on failure, but its text is set in both cases.
            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = err;
            
            // Recorded whether or not the commit succeeded.
            Statistics.AddStat(UserPropSetPropValue, "objectCount", entities.Count.ToString());
            return success;
        }
        
        private void RefreshExistingCategoriesList()
        {
            // On error the category picker is cleared and shows the message instead of a list.
            existingCategories = DataUtil.LoadCategories(out string err);
            
            if (string.IsNullOrEmpty(err))
            {
                categoryPicker.InitList(existingCategories);
            }
            else
            {
                categoryPicker.Clear();
                categoryPicker.SetError(err);
            }
        }
        
        private void RefreshExistingPropertiesList()
        {
            existingProperties = DataUtil.LoadProperties(categoryPicker.Value, out string err);

            if (string.IsNullOrEmpty(err))
            {
                propertyPicker.InitList(existingProperties);
            }
            else
            {
                propertyPicker.Clear();
                propertyPicker.SetError(err);
            }
        }

        private void CategoryPicker_OnValueChanged()
        {
            var category = categoryPicker.Value;

            propertyPicker.SetCurrentCategory(category);
            // The property picker is usable only while a category is picked.
            propertyPicker.SetInteractable(category != null);
            
            if(category == null)
            {
                propertyPicker.Clear();
            }
            else
            {
                RefreshExistingPropertiesList();
            }
            
            // Any category change resets the data type and value, since both depend on the
            // property.
            dataTypePicker.Clear();
            dataTypePicker.Interactable = false;
            
            valuePicker.Clear();
        }
        
        private void PropertyPicker_OnValueChanged()
        {
            finalErrorLabel.gameObject.SetActive(false);

            //if property is a user property, we have datatype, if not let's allow the user to choose datatype
             if (propertyPicker.Value is PropertyData existingUserProp)
             {
                 dataTypePicker.SetValue(existingUserProp.ValueType);
                 dataTypePicker.Interactable = false;
             }
             else
             {
                 dataTypePicker.Clear();
                 dataTypePicker.Interactable = true;
             }
             
             // In the new-property branch this passes the just-cleared data type value.
             valuePicker.SetDataType(dataTypePicker.Value);
             OnUserSelectionChanged?.Invoke();
        }
        
        //valuePicker.SetDataType goes before OnUserSelectionChanged because OnUserSelectionChanged holds the logic to decide if it's possible to commit changes
        private void DataTypePicker_OnValueChanged()
        {
            finalErrorLabel.gameObject.SetActive(false);
            
            valuePicker.SetDataType(dataTypePicker.Value);
            OnUserSelectionChanged?.Invoke();
        }
        
        private void ValuePicker_OnValueChanged()
        {
            // Any edit hides an error left from a failed commit.
            finalErrorLabel.gameObject.SetActive(false);
            
            OnUserSelectionChanged?.Invoke();
        }
    }
}
