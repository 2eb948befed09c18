/*
 * Defines the presenter roles in a grouped list: common items with an order string, toggleable and
 * selectable items with a group id, and delimiters refreshed from a Group.
 */
namespace ui.groups_list
{
  public interface ICommonPresenterInGroup : ui6.IDrawableCustomHeight, ui6.IFilterable
  {
    string orderInGroup { get; }
  }

  public interface IToggleablePresenterInGroup : ICommonPresenterInGroup, ui6.ITogglable, ui6.ISelectable, ui6.IHasSelectedState, ui6.IHasToggleState
  {
    /// <summary>
    /// groupId is settable, so an item's group can be reassigned after the item is created.
    /// </summary>
    string groupId { get; set; }
  }

  public interface IDelimeterInGroup : ICommonPresenterInGroup
  {
    void Refresh( Group group );
  }
}
