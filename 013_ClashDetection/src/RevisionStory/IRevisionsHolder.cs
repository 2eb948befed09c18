/*
 * Supplies revisions, reports changes through a bool event, loads once and can be deactivated.
 */
using System;
using System.Collections.Generic;

namespace RevisionStory
{
    public interface IRevisionsHolder
    {
        event Action<bool> OnChanged;
        IEnumerable<IRevision> GetRevisions();
        void LoadOnce();
        void Deactivate();
    }
}
