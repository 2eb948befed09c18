/*
 * Fills the video-track gallery from the loaded project and keeps it in sync. Connect subscribes
 * to the project manager's added, removed and closed document events and to scene loading, and
 * Disconnect removes the same handlers. Build wraps BuildInternal between BuildStarted and
 * BuildStoped, and BuildInternal offers every project track to Add. Only Track documents are
 * handled, each identified by its UUID, so a track already in the gallery is not added again. The
 * gallery is reordered and refreshed only when something was actually added or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileSystem;
using UnityEngine;
using aux;
using vim;
using ralveto;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTracksBuilder : GalleryElemetsBuilder
    {
        /// <summary>
        /// Shows a loading text while no project is loaded, otherwise a message that includes the
        /// project title.
        /// </summary>
        public override string NoElementsMessage
        {
            get
            {
                Project project = LoadedProject.Instance;
                if (project == null)
                {
                    return UserText.Loading;
                }

                return String.Format(UserText.YouDontHaveAnyVideotracks, project.Title);
            }
        }

        public override void Connect()
        {
            base.Connect();

            Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += Add;
            Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += Remove;
            Singleton<ProjectManager>.Instance.Prj4_ClosedDocuments += CloseDocuments;

            SceneLoader.Instance.SceneLoaded += Build;
            BuildActivated += BuildWasActivated;
        }

        public override void Disconnect()
        {
            base.Disconnect();

            Singleton<ProjectManager>.Instance.Prj4_AddedDocuments -= Add;
            Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments -= Remove;
            Singleton<ProjectManager>.Instance.Prj4_ClosedDocuments -= CloseDocuments;

            SceneLoader.Instance.SceneLoaded -= Build;
            BuildActivated -= BuildWasActivated;
        }

        /// <summary>
        /// Adapts the scene-loaded event, whose handler takes the scene name, to the parameterless
        /// Build.
        /// </summary>
        private void Build(string sceneName)
        {
            Build();
        }

        private void BuildWasActivated(bool activated)
        {
        }

        public override void Build()
        {
            BuildStarted();

            BuildInternal();

            BuildStoped();
        }

        protected override void BuildInternal()
        {
            var project = LoadedProject.Instance;
            if (project == null)
            {
                return;
            }

            var allTracks = project.GetTracks();

            Debug.Log("------------------------------\n request to build videotracks...");

            // Where(Add) calls Add on every track, and Count forces that enumeration, so the
            // result is the number of tracks newly added.
            int updatedOrAddedCount = allTracks.Where(Add).Count();
            // Reordering and refreshing happen only when the gallery is visible and at least one
            // track was added.
            if (Controller.IsVisible && updatedOrAddedCount > 0)
            {
                Controller.ReorderElements();
                Controller.Refresh();
            }
        }

        private void Add(List<Project.IDocument> items)
        {
            if (items.Where(Add).Count() > 0)
            {
                Controller.ReorderElements();
                Controller.Refresh();
            }
        }

        private void Remove(List<Project.IDocument> items)
        {
            // Removal refreshes without reordering, since taking elements out does not change the
            // order of the rest.
            if (items.Where(Remove).Count() > 0)
            {
                Controller.Refresh();
            }
        }

        /// <summary>
        /// Closing any documents clears the whole gallery, whatever the list contains.
        /// </summary>
        private void CloseDocuments(List<Project.IDocument> items)
        {
            Controller.Clear();
        }

        /// <summary>
        /// Returns true only when a new Track was added; documents of other types and tracks
        /// already present return false, and exceptions are logged and also return false.
        /// </summary>
        private bool Add(Project.IDocument _item)
        {
            var item = _item as Project.Track;
            if (item == null)
            {
                return false;
            }

            try
            {
                if (Controller.Find(item.UUID) != null)
                {
                    return false;
                }
                var model = new VideoTrackElementModel(new DocumentGalleryWrapper(item), Controller, elementViewPrefab);
                if (model == null)
                {
                    return false;
                }
                return Controller.AddItem2Gallery(model);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the result of RemoveElement for the model found by the track's UUID; non-Track
        /// documents and exceptions return false.
        /// </summary>
        private bool Remove(Project.IDocument _item)
        {
            var item = _item as Project.Track;
            if (item == null)
            {
                return false;
            }
            try
            {
                var model = Controller.Find(item.UUID);
                return Controller.RemoveElement(model);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }
    }
}
