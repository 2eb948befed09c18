/*
 * Revision table contract that raises events when a revision is double-clicked or made current,
 * refreshes from a revisions holder, and toggles or selects revisions by id.
 */
using System;

#nullable enable

namespace RevisionStory
{
    public interface IRevisionStoryTable
    {
        event Action<NN<IRevision>> OnRevisionDoubleClicked;
        event Action<NN<IEvvirelSheetRevizion>> OnRevisionMakeCurrent;

        void Refresh(IRevisionsHolder revisionsHolder);
        void ToggleRevision(string revisionId);
        void SelectRevision(string revisionId);
        void ToggleAuxRevision(string revisionId);
    }
}
