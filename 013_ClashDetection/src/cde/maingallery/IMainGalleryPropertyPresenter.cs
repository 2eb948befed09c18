/*
 * Property presenter contract combining click, double click, selection, toggle, drawing, filtering
 * and width roles, tagged with a PropTypeFlags type.
 */
using ui6;

namespace cde.maingallery
{
    public interface IMainGalleryPropertyPresenter : IClickable, IDoubleClickable, ISelectable, IHasSelectedState,
        ITogglable, IHasToggleState, IDrawable, IFilterable, IHasWidth
    {
        event System.Action OnDoubleShiftClick;

        PropTypeFlags Type { get; }
        void ForceRefresh();
    }
}
