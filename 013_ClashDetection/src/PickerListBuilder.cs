/// <summary>
/// List controller that recycles SelectableView rows for UniqueSelectableModel items.
/// </summary>
public class PickerListBuilder : ReusableItemController5<UniqueSelectableModel, SelectableView> { }
