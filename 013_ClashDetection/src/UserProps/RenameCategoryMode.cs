/*
 * Renames one user category through the category picker's text input. Activate shows only the
 * category picker, prefilled with the current category and focused. It then loads all categories
 * for a duplicate check. Each edit recomputes AllowCommitChanges and the picker error, then raises
 * OnUserSelectionChanged. TryCommitChanges passes the original category and the typed text to
 * DataUtil.TryRenameCategory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using static ralveto.Project.Props5.Search;
using vim;
using static aux.UserText; 
using static vim.StatActionType;

namespace UserProps
{
    public class RenameCategoryMode : IMode
    {
        public event Action OnUserSelectionChanged;
        
        public string CommitBtnCaption => Rename;
        public string TitleCaption => RenameUserCategory;
        public string CreateAnotherCaption => string.Empty;
        public bool AllowCreateAnother => false;
        /// <summary>
        /// Stays false until the first edit, since Activate does not set it.
        /// </summary>
        public bool AllowCommitChanges { get; private set; }
        
        private UserCategoryPicker categoryPicker;
        private ZText finalErrorLabel;
        private CategoryData initialCategory;
        private List<CategoryData> existingCategories;

        public RenameCategoryMode(PropertyCondition.NameType categoryNameType, 
            UserCategoryPicker categoryPicker, ZText finalErrorLabel)
        {
            initialCategory = new CategoryData(categoryNameType);
            this.categoryPicker = categoryPicker;
            this.finalErrorLabel = finalErrorLabel;
        }
        
        public IMode CreateCopyWithSameInitialData()
        {
            // Rebuilt from the original name type, not the typed text.
            return new RenameCategoryMode(initialCategory.NameType, categoryPicker, finalErrorLabel);
        }
        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            categoryPicker.Clear();
            categoryPicker.SetInteractable(true);
            categoryPicker.SetValue(initialCategory);
            categoryPicker.SetOverrideTitle(CategoryName);
            categoryPicker.SetPlaceholderAvailable(false);
            categoryPicker.ForceFocusInput();

            // Loaded after the picker is prefilled. All categories are checked, not only the
            // current one.
            existingCategories = DataUtil.LoadCategories(out string err);
            if (!string.IsNullOrEmpty(err))
            {
                categoryPicker.SetError(err);
            }
            
            // Attached last, so the setup calls above do not trigger the duplicate check.
            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
        }
        
        public bool TryCommitChanges()
        {
            bool success = DataUtil.TryRenameCategory(initialCategory, categoryPicker.InputValue, out var err);
            
            // The label is shown only on failure. Statistics are recorded either way.
            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = err;
            
            Statistics.AddStat(UserPropRename);
            return success;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);
            
            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;
            categoryPicker.Clear();
        }
        
        private void CategoryPicker_OnValueChanged()
        {
            string err = string.Empty;
            // Example with initial "Fire": an empty input or "Fire" disables commit without an
            // error. "Fire2" enables it unless a category already has that caption.
            AllowCommitChanges = !string.IsNullOrEmpty(categoryPicker.InputValue) && categoryPicker.InputValue != initialCategory.Caption;
            if (AllowCommitChanges && existingCategories.Any(x => x.Caption == categoryPicker.InputValue))
            {
                AllowCommitChanges = false;
                err = string.Format(UserCategoryAlreadyExistsFormat, categoryPicker.InputValue);
            }
            
            // An empty string clears any earlier duplicate message.
            categoryPicker.SetError(err);
            finalErrorLabel.gameObject.SetActive(false);
            OnUserSelectionChanged?.Invoke();
        }
    }
}
