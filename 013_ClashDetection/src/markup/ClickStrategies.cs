/*
 * Decides what lies under the pointer and which cursor to show. HoverCursorComponent converts the
 * screen point to markup-local space and asks a ClickStrategy for ClickData. The strategy first
 * looks for a handle on the selected markup through SelectedClickStrategy, and only if none is
 * found (and it is allowed to look further) for the frontmost markup that reports a hit. The
 * component keeps the last result so it can switch the previous handle's highlight off before
 * switching the new one on.
 */
namespace markup
{
    using aux;
    using UnityEngine;

    public class HoverCursorComponent<PROVIDER, MP> where PROVIDER : IMarkupMouseTransformer, IGetFrontMarkup<MP> where MP : class, IDraggableMarkup
    {
        PROVIDER manager;
        ClickStrategy<MP> clickStrategy;
        /// <summary>
        /// The hover result from the last GetCursor call. Its handle highlight is on while it is
        /// held here.
        /// </summary>
        ClickData<MP>? current;
        bool changeOnlyOverSelected;

        public HoverCursorComponent(PROVIDER manager, ClickStrategy<MP> clickStrategy, bool changeOnlyOverSelected)
        {
            this.manager = manager;
            this.clickStrategy = clickStrategy;
            this.changeOnlyOverSelected = changeOnlyOverSelected;
        }

        /// <summary>
        /// Removes any handle highlight that the component is still holding.
        /// </summary>
        public void Close()
        {
            Select(null);
        }

        /// <summary>
        /// Always turns the old highlight off before turning the new one on. Passing the same
        /// handle again therefore toggles it off and back on.
        /// </summary>
        void Select(ClickData<MP>? data)
        {
            if(current != null)
            {
                current.Value.TryToggleSelection(false);
            }
            current = data;
            if (current != null)
            {
                current.Value.TryToggleSelection(true);
            }
        }

        public CursorManager.CURSOR GetCursor(MP selectedMarkup, Vector2 mouse)
        {
            var meshDrawer = manager;
            var mouseTransformed = meshDrawer.TransformPointToLocal(mouse);
            // When changeOnlyOverSelected is set, only handles of the selected markup can produce
            // a result.
            ClickData<MP>? data = clickStrategy.GetClickData(meshDrawer, selectedMarkup, mouseTransformed, changeOnlyOverSelected);
            Select(data);
            if(data != null)
            {
                return data.Value.GetCursor();
            }
            return CursorManager.CURSOR.eNONE;
        }

    }




    public struct ClickData<MP> where MP : class, IDraggableMarkup
    {
        public MP markup;
        public HandleData? handle;

        /// <summary>
        /// A null handle means the body of a markup was hit, not one of its handles.
        /// </summary>
        public ClickData(MP markup, HandleData? handle = null)
        {
            this.markup = markup;
            this.handle = handle;
        }

        public void TryToggleSelection(bool value)
        {
            // Body hits have no handle, so there is nothing to toggle.
            if (handle != null)
            {
                markup.ToggleSelection(handle.Value, value);
            }
        }

        public CursorManager.CURSOR GetCursor()
        {
            if(handle != null)
            {
                return handle.Value.cursor;
            }
            else
            {
                // Body hits show the select cursor.
                return CursorManager.CURSOR.eCAN_SELECT;
            }
        }
    }

    public class ClickStrategy<MP> where MP : class, IDraggableMarkup
    {
        public SelectedClickStrategy selectedClickStrategy;
        public ClickStrategy(SelectedClickStrategy selectedClickStrategy)
        {
            this.selectedClickStrategy = selectedClickStrategy;
        }

        public virtual ClickData<MP>? GetClickData(IGetFrontMarkup<MP> manager, MP selectedMarkup, Vector2 mouseTransformed, bool onlyOverSelected)
        {
            ClickData<MP>? result = null;

            // Handles of the current selection win over any other markup, even one drawn in front
            // of it.
            var selected = selectedClickStrategy.GetHandleData(selectedMarkup, mouseTransformed);
            if (selected != null)
            {
                result = new ClickData<MP>(selectedMarkup, selected);
            }
            if (result == null && !onlyOverSelected)
            {
                // In InnerMarkupsDrawer the front markup is the last match in the list, so the
                // topmost matching markup wins.
                var newSel = manager.GetFrontMarkupByCondition(m => m.IsClicked(mouseTransformed));
                if (newSel != null)
                {
                    result = new ClickData<MP>(newSel);
                }
            }
            return result;
        }

    }

    /// <summary>
    /// Same order as the base strategy, but other markups are only picked up if they are Movable.
    /// </summary>
    public class Measurement2DClickStrategy<MP> : ClickStrategy<MP> where MP : class, IDraggableMarkup
    {
        public Measurement2DClickStrategy(SelectedClickStrategy selectedClickStrategy) : base(selectedClickStrategy)
        {

        }

        public override ClickData<MP>? GetClickData(IGetFrontMarkup<MP> manager, MP selectedMarkup, Vector2 mouseTransformed, bool onlyOverSelected)
        {
            ClickData<MP>? result = null;

            var selected = selectedClickStrategy.GetHandleData(selectedMarkup, mouseTransformed);
            if (selected != null)
            {
                result = new ClickData<MP>(selectedMarkup, selected);
            }
            if(result == null && !onlyOverSelected)
            {
                var newSel = manager.GetFrontMarkupByCondition(m => m.Movable && m.IsClicked(mouseTransformed));
                if(newSel != null)
                {
                    result = new ClickData<MP>(newSel);
                }
            }
            return result;
        }

    }

    public class SelectedClickStrategy
    {

        public SelectedClickStrategy()
        {

        }

        public HandleData? GetHandleData(IDraggableMarkup selectedMarkup, Vector2 mouseTransformed)
        {
            // Returns null when nothing is selected or the selection is not Movable. Otherwise it
            // returns whatever the markup reports at that point, which may also be null.
            if(selectedMarkup != null && selectedMarkup.Movable)
            {
                var p = selectedMarkup.GetHandleByPosition(mouseTransformed);
                return p;
            }
            return null;
        }
    }

}
