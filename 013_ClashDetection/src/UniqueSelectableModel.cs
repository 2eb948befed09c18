/// <summary>
/// Selectable model for IUniqueData items on plain SelectableView rows, with no behavior of its
/// own.
/// </summary>
public class UniqueSelectableModel : SelectableModel<SelectableView, IUniqueData>
{
    public UniqueSelectableModel(IUniqueData data) : base(data)
    {
    }
}
