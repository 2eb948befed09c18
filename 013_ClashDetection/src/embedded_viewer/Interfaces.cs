/*
 * Contracts for selecting an item's last version; the sheet variant also updates a page count and
 * current page index through ref parameters.
 */
using amazon.lib;
using UnityEngine;
using static ralveto.Project;

namespace embedded_viewer
{
    using RevisionsHolder = RevisionStory.IRevisionsHolder;
    
    public interface ICanSelectMyLastVersion
    {
        void SelectLastVersion();
    }

    public interface ICanSelectMyLastVersionSheet
    {
        void SelectLastVersion(ref int? resultPagesCount, ref int resultPageIndex);
    }
}
