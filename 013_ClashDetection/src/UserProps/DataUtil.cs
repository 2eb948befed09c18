/*
 * Static helpers for loading, renaming and creating user-defined categories and properties, and
 * for assigning property values to entities. Each method reports failure through errorCaption,
 * which stays empty on success. Each first checks that a project is loaded, then formats any
 * failing status into a localized message. Loading, renaming and creating go through the project's
 * UserProperties. Value assignment goes through the scene property model and then notifies
 * ManageCustomProperties.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;
using ralveto.db;
using AttribValueType = ralveto.db.AttribBase.ValueType; 

namespace UserProps
{
    public static class DataUtil
    {
        /// <summary>
        /// Null when there is no scene handle, no project, or the project has no user properties;
        /// each method checks it before use.
        /// </summary>
        private static ralveto.Project.UserProperties UserProps => SceneBuilder.Handle?.project?.UserProps;
        private static SceneBuilder.ISceneProps TreeModel => SceneProps.Instance;
        
        public static List<CategoryData> LoadCategories(out string errorCaption)
        {
            var result = new List<CategoryData>();

            // Set before any branch so the out parameter is always assigned; an empty string means
            // no error.
            errorCaption = string.Empty;
            if (UserProps == null) // project must be loaded
                errorCaption = UserText.GetLocalizedString("Error loading existing categories! No loaded project.");
            else
            {
                var status = UserProps.GetCategories(out List<ralveto.Project.Props5.Search.PropertyCondition.NameType> categories);
                if (status.IsOk)
                {
                    foreach (var category in categories)
                    {
                        var data = new CategoryData(category);
                        result.Add(data);
                    }
                }
                else
                {
                    // The status object is formatted into the message through its string form.
                    errorCaption = string.Format(UserText.GetLocalizedString("Error loading existing categories! {0}."), status);
                }
            }

            return result;
        }

        public static List<BasePropertyData> LoadProperties(CategoryData category, out string errorCaption)
        {
            var result = new List<BasePropertyData>();

            errorCaption = string.Empty;
            if (UserProps == null) // project must be loaded
                errorCaption = UserText.GetLocalizedString("Error loading existing properties! No loaded project.");
            else if (category == null) // category must be selected
                errorCaption = UserText.GetLocalizedString("Error loading existing properties! Category not selected.");
            else if (!category.IsNew)
            {
                var status = UserProps.GetAttribs(category?.NameType, out List<UserAttrib> userAttribs);
                if (status.IsOk)
                {
                    foreach (var userAttrib in userAttribs)
                    {
                        var data = new PropertyData(userAttrib);
                        result.Add(data);
                    }
                }
                else
                {
                    errorCaption = string.Format(UserText.GetLocalizedString("Error loading existing properties! {0}."), status);
                }
            }

            return result;
        }

        /// <summary>
        /// Only the display name changes. The category's Internal name is carried over into the new
        /// NameType, so the category is still identified by it.
        /// </summary>
        public static bool TryRenameCategory(CategoryData initialCategory, string modifiedCategoryName, out string errorCaption)
        {
            errorCaption = string.Empty;
            if (UserProps == null) // project must be loaded
            {
                errorCaption = string.Format(UserText.ErrorRenamingCategoryFormat, UserText.NoLoadedProject);
                return false;
            }

            var oldNameType = initialCategory.NameType;
            var newNameType = new ralveto.Project.Props5.Search.PropertyCondition.NameType(oldNameType.Internal, modifiedCategoryName);
            
            var status = UserProps.UpdateCategory(oldNameType, newNameType);
            if (!status.IsOk)
                errorCaption = string.Format(UserText.ErrorRenamingCategoryFormat, status);

            return status.IsOk;
        }

        public static bool TryRenameProperty(UserPropertyData initialProperty, string modifiedPropertyName, out string errorCaption)
        {
            errorCaption = string.Empty;
            if (UserProps == null) // project must be loaded
            {
                errorCaption = string.Format(UserText.ErrorRenamingPropertyFormat, UserText.NoLoadedProject);
                return false;
            }

            // The display name is set on UserAttribute, and the whole attribute is passed to
            // Update.
            var userAttribute = initialProperty.UserAttribute;
            userAttribute.display_name = modifiedPropertyName;

            var status = UserProps.Update(userAttribute);
            if (!status.IsOk)
                errorCaption = string.Format(UserText.ErrorRenamingPropertyFormat, status);

            return status.IsOk;
        }

        public static bool TrySetPropertyValueForItems(List<ralveto.Project.Props5.EntityID> entities, PropertyData propertyData, ValueData valueData, out string errorCaption)
        {
            errorCaption = string.Empty;
            // Checks the scene property model rather than UserProps, since the values are written
            // through TreeModel.
            if (TreeModel == null) // project must be loaded
            {
                errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat, UserText.NoLoadedProject);
                return false;
            }

            var value = valueData.Value;

            // Only user attributes can be assigned. Any other attribute type produces the "not a
            // user property" error and returns false.
            if (propertyData.Attribute is UserAttrib userAttrib)
            {
                var status = TreeModel.InsertOrReplace(entities, userAttrib, value);
                if (!status.IsOk)
                    errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat, status);
                else
                    OnPropertyChanged(userAttrib);

                return status.IsOk;
            }

            errorCaption = string.Format(UserText.ErrorSettingPropertyValueForItemsFormat,
                    string.Format(UserText.PropertyIsNotUserPropertyFormat, propertyData.Caption));
            return false;
        }

        public static bool TryCreateNewProperty(BasePropertyData propertyData, AttribValueType valueType, out string errorCaption)
        {
            errorCaption = string.Empty;
            if (UserProps == null) // project must be loaded
            {
                errorCaption = string.Format(UserText.ErrorCreatingNewPropertyFormat, UserText.NoLoadedProject);
                return false;
            }

            var category = propertyData.Category;

            // A new category gets a fresh GUID as its internal name; an existing one keeps its
            // InternalName. The property's internal name is always a new GUID, and both display
            // names come from the captions.
            var userAttrib = new UserAttrib()
            {
                category_name = category.IsNew ? Guid.NewGuid().ToString() : category.InternalName,
                category_display_name = category.Caption,

                name = Guid.NewGuid().ToString(),
                display_name = propertyData.Caption,

                value_type = (int)valueType
            };

            var status = UserProps.Insert(userAttrib);
            if (!status.IsOk)
                errorCaption = string.Format(UserText.ErrorCreatingNewPropertyFormat, status);

            return status.IsOk;
        }

        private static void OnPropertyChanged(UserAttrib userAttrib)
        {
            // Wraps the single changed attribute in a list for the manager's batch notification.
            LSingleton<ManageCustomProperties>.Instance.OnUserAttribsChanged(new List<UserAttrib> { userAttrib });
        }
    }
}
