/*
 * Read-only view over a list of custom-height drawables that returns items by index. It keeps the
 * given list, not a copy, so Count and Get reflect later changes to it.
 */
using System.Collections.Generic;


namespace ui6
{
    public class ElementsHolderCustom<M> : IElementsHolderCustom where M : IDrawableCustomHeight {
        IReadOnlyList<M> elements;


        //-------------------------------------------
        //
        //-------------------------------------------

        public ElementsHolderCustom(IReadOnlyList<M> elements) {
            this.elements = elements;
        }



        //-------------------------------------------
        //
        //-------------------------------------------

        public int Count { get { return elements.Count; } }

        public IDrawableCustomHeight Get( int i ) {
            return elements[i];
        }
    }
}
