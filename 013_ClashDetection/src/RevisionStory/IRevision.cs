/*
 * Describes a revision row: its RowData, whether it is an Evvirel sheet revision, and access to
 * its sheet revision and item.
 */
using static RevisionStory.RowView;
#nullable enable

namespace RevisionStory
{
    public interface IRevision
    {
        RowData GetData();

        bool IsEvvirelSheetRevizion { get; }

        void SetSheetAndProjRevision(SheetAndRev sheetRev);
        IEvvirelSheetRevizion GetEvvirelSheetRevizion();
        NN<IRevisionItem> GetRevisionItem();
    }
}
