/*
 * Shows column headers in the clash test panel, taking each header's caption and tooltip from
 * HeadersBuilderHelper by column type. The presenter keeps no text of its own, so caption changes
 * belong in HeadersBuilderHelper.
 */
using aux;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;

namespace ClashDetection.TestPanel
{
    public class ClashTestHeaderPresenter : HeaderPresenter<eHeaderType>
    {
        public ClashTestHeaderPresenter(HeaderData<eHeaderType> data, eHeaderType type, Header prefab)
            : base(data, type, prefab)
        {

        }

        protected override string GetTooltipCaption()
        {
            return HeadersBuilderHelper.GetTooltipCaption(Type);
        }

        protected override string GetColumnName()
        {
            return HeadersBuilderHelper.GetCaption(Type);
        }
    }
}
