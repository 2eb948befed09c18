/*
 * Category picker: categories match through IsSame, and typed text becomes a new CategoryData
 * tagged with a fixed "__NEW__" name-type marker; empty input gives no new item.
 */
using static ralveto.Project.Props5.Search;

public class UserCategoryPicker : BaseInputDropdownPicker<CategoryData> {
    protected override string HotkeyTabLabel => "Category Picker";
    
    protected override bool IsSameData(CategoryData a, CategoryData b) {
        // A null first argument counts as no match.
        return a?.IsSame(b) ?? false;
    }

    protected override CategoryData TryParseDataForNewItem(string input) {
        if (string.IsNullOrEmpty(input)) {
            return null;
        }
        return new CategoryData(
            new PropertyCondition.NameType("__NEW__", input)
        );
    }
}
