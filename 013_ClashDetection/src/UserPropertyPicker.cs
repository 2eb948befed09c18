/*
 * Property picker whose new items are BasePropertyData bound to the category last given to
 * SetCurrentCategory, so that call must come before typing for a new property to belong to it.
 */
using static ralveto.Project.Props5.Search;

public class UserPropertyPicker : BaseInputDropdownPicker<BasePropertyData> {
    protected override string HotkeyTabLabel => "Property Picker";

    private CategoryData category;

    public void SetCurrentCategory(CategoryData category) {
        this.category = category;
    }

    protected override BasePropertyData TryParseDataForNewItem(string input) {
        if (string.IsNullOrEmpty(input)) {
            return null;
        }
        return new BasePropertyData(input, category);
    }

    protected override bool IsSameData(BasePropertyData a, BasePropertyData b) {
        if (a == null || b == null) {
            return false;
        }
        // Two full PropertyData objects are compared with IsSame.
        if (a is PropertyData ap && b is PropertyData bp) {
            return ap.IsSame(bp);
        }
        // Any other pairing, such as a new item against a listed property, matches on caption and
        // category.
        return a.Caption == b.Caption && a.Category.IsSame(b.Category);
    }
}
