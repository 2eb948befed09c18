/*
 * Declares a loader taking three kinds of open data, a one-method action handler, and a plain
 * selection count record.
 */
using cde.multioperations;
using clashes;
using embedded_viewer;
using loader;
using paramData;
using RevisionStory;
using ui6;
using UnityEngine;
using static ralveto.Project;
using documents;

namespace cde.maingallery
{
    public interface IMainGalleryItemsLoader
    {
        void LoadFrom(BoxOpenData boxOpenData);
        void LoadFrom(ProcoreOpenData procoreOpenData);
        void LoadFrom(ForgeOpenData openData);
    }

    public interface IActionHandler
    {
        void HandleActionRequested();
    }

    /// <summary>
    /// Returned by IMainGalleryTablePresenter.RefreshMultiOperations; a default instance has all
    /// three counts at 0.
    /// </summary>
    public struct MultiSelectItemCount
    {
        public int selected;
        public int selectable;
        public int interactable;
    }
}
