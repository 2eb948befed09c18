/*
 * Edits the value of one existing property on a list of entities. The constructor wraps the given
 * AttribValue into property and value data. Activate shows all four pickers with category,
 * property and data type locked to that property, leaving only the value picker editable.
 * AllowCommitChanges is a stored flag, set in Activate from the initial value and again on each
 * value change. OnUserSelectionChanged tells the host to re-read it. TryCommitChanges writes the
 * picked value to all entities and shows any error in the final label.
 */
using System;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project.Props5;
using vim;
using static aux.UserText; 
using static vim.StatActionType;
using static ralveto.db.AttribBase;

  
namespace UserProps
{
    public class ChangePropertyValueMode : IMode
    {
        public event Action OnUserSelectionChanged;
        
        public string CommitBtnCaption => OK;
        public string TitleCaption => EditUserPropertyValue;
        public string CreateAnotherCaption => string.Empty;
        public bool AllowCreateAnother => false;
        public bool AllowCommitChanges { get; private set; }
        
        private List<EntityID> entities;
        private PropertyData property;
        private ValueData initialValue;
        /// <summary>
        /// Kept so a copy is rebuilt from the same source AttribValue rather than from edited
        /// picker state.
        /// </summary>
        private AttribValue initialAttribValue;

        private UserCategoryPicker categoryPicker;
        private UserPropertyPicker propertyPicker;
        private DataTypePicker dataTypePicker;
        private ValuePicker valuePicker;
        private ZText finalErrorLabel;

        public ChangePropertyValueMode(List<EntityID> entities, AttribValue attribValue, 
            UserCategoryPicker categoryPicker, UserPropertyPicker propertyPicker, DataTypePicker dataTypePicker, 
            ValuePicker valuePicker, ZText finalErrorLabel)
        {
            this.entities = entities;

            property = new PropertyData(attribValue.Attrib);
            initialValue = new ValueData(attribValue.Value);
            initialAttribValue = attribValue;

            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.valuePicker = valuePicker;
            this.finalErrorLabel = finalErrorLabel;
        }
      
        public IMode CreateCopyWithSameInitialData()
        {
            // The copy starts from the original value, not from the last edited or committed one.
            return new ChangePropertyValueMode(entities, initialAttribValue, categoryPicker, propertyPicker, 
                dataTypePicker,valuePicker,finalErrorLabel);
        }
        
        public void Activate()
        {
            //make sure assets are active
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);
            valuePicker.gameObject.SetActive(true);

            categoryPicker.SetInteractable(false);
            categoryPicker.SetValue(property.Category);
            
            propertyPicker.SetCurrentCategory(property.Category);
            propertyPicker.SetInteractable(false);
            propertyPicker.SetValue(property);

            dataTypePicker.Interactable = false;
            dataTypePicker.SetValue(property.ValueType);
            
            // The value picker gets its data type before the initial value is placed in it.
            valuePicker.SetDataType(property.ValueType);
            valuePicker.SetValue(initialValue);
            
            // Only the value picker is subscribed, since the other three are locked.
            valuePicker.OnValueChanged += ValuePicker_OnValueChanged;

            // Commit is allowed from the start when an initial value exists, before any edit.
            AllowCommitChanges = initialValue != null;
        }
        
        public void Deactivate()
        {
            //make assets disappear so that when we create another dialog we don't see this one
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            valuePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);
            
            valuePicker.OnValueChanged -= ValuePicker_OnValueChanged;
            
            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
            valuePicker.Clear();
        }
        
        public bool TryCommitChanges()
        {
            // The property is fixed from construction. Only the picked value varies.
            bool success = DataUtil.TrySetPropertyValueForItems(entities, property, valuePicker.Value, out var err);

            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = err;
            
            // Recorded whether or not the write succeeded.
            Statistics.AddStat(UserPropChangePropsValue, "objectCount", entities.Count.ToString());
            return success;
        }
        
        private void ValuePicker_OnValueChanged()
        {
            // Clearing the value disables commit again.
            AllowCommitChanges = valuePicker.Value != null;

            finalErrorLabel.gameObject.SetActive(false);
            OnUserSelectionChanged?.Invoke();
        }
    }
}
