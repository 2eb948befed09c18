
/// <summary>
/// Построитель списка. Важно, что тут только данные, отображаемые настоящим списком.
/// </summary>
public class SheetImportListBuilder: ReusableItemController5<SheetImportElementModel, SheetImportElementView>
{
}
