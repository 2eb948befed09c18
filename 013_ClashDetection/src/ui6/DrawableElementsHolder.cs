/*
 * Exposes a list of drawables by count and index without copying it, so later changes to the list
 * show through; Get follows the list indexer and throws when the index is out of range.
 */
using System.Collections.Generic;


namespace ui6
{
    public class DrawableElementsHolder<M> : IDrawableElementsHolder where M : IDrawable {
        List<M> elements;


        //-------------------------------------------
        //
        //-------------------------------------------

        public DrawableElementsHolder( List<M> elements ) {
            this.elements = elements;
        }

        //-------------------------------------------
        //
        //-------------------------------------------

        public int Count { get { return elements.Count; } }

        public IDrawable Get( int i ) {
            return elements[i];
        }
    }
}
