/*
 * Row presenter contract combining interaction, toggle, filter and drawing roles with its own
 * height, plus multi-select data.
 */
using cde.multioperations;
using ui6;

namespace cde.maingallery
{
    public interface IMainGalleryRowPresenter : IClickable, IDoubleClickable, ISelectable, IHasSelectedState,
        ITogglable, IHasToggleState, IFilterable, IDrawableCustomHeight, IDrawable, IHasHeight
    {
        MultiSelectData MultiSelectData { get; }
    }
}
