/*
 * Extends the markup drag component with undo history. Position data is saved on the markup when
 * its drag starts, and when the drag finishes, any change the markup reports is stored through
 * MarkupHelper with the provider as history saver.
 */
using aux;
using issue;
using UnityEngine;


namespace markup.create
{
    public class DragComponentWithHistory<PROVIDER> : MarkupDragComponent<PROVIDER, IEditableMarkup> where PROVIDER : IHistorySaver, IMarkupMouseTransformer
    {
        public DragComponentWithHistory(PROVIDER manager, SelectedClickStrategy selectedClickStrategy) :
           base(manager, selectedClickStrategy) { }

        protected override void StartingDrag(IEditableMarkup markup)
        {
            base.StartingDrag(markup);
            markup.SavePositionData();
        }

        protected override void MarkupFinishedDrag(IEditableMarkup shape)
        {
            base.MarkupFinishedDrag(shape);
            var addHistory = shape.GetChangePositionData();
            // Null means there is no change to record, so no entry is added.
            if (addHistory != null)
            {
                MarkupHelper.SaveChangePositionMarkupHistory(manager, shape, addHistory);
            }
        }
    }

}
