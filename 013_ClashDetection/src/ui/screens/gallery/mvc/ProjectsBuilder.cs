/*
 * Fills the project gallery from the ProjectManager singleton. BuildInternal asks for the full
 * project list and stores the returned worker as BuildWorker. Connect subscribes to the added,
 * removed and changed project events so the gallery stays in step, and Disconnect removes exactly
 * the same handlers, so the two calls must be paired. Gallery elements are keyed by project Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static amazon.lib.RevisionControl;
using aux;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    public sealed class ProjectsBuilder : GalleryElemetsBuilder
    {
        public override string NoElementsMessage
        {
            get { return UserText.YouDontHaveAnyProjects; }
        }

        public override void Connect()
        {
            base.Connect();
            var pm = Singleton<ProjectManager>.Instance;
            pm.AddedProjects += Add;
            pm.RemovedProjects += Remove;
            pm.ChangedProjects += Change;
        }

        public override void Disconnect()
        {
            base.Disconnect();
            var pm = Singleton<ProjectManager>.Instance;
            pm.AddedProjects -= Add;
            pm.RemovedProjects -= Remove;
            pm.ChangedProjects -= Change;
        }

        protected override void BuildInternal()
        {
            Debug.Log("------------------------------\n request to build projects....");
            BuildWorker = Singleton<ProjectManager>.Instance.RequestProjectList();
        }

        bool Add(ProjectItem project)
        {
            if (project == null)
                return false;
		
            var id = project.Id;
            // An empty id or an id already in the gallery adds nothing, so adding the same project
            // twice is harmless.
            if (String.IsNullOrEmpty(id) || Controller.Find(id) != null)
                return false;
		
            var model = new ProjectElementModel(project, Controller, elementViewPrefab);
            if (model == null)
                return false;

            return Controller.AddItem2Gallery(model);
        }

        /// <summary>
        /// List.ForEach takes an Action, and Add returns bool, so this void wrapper lets the list
        /// overload pass Add as a delegate.
        /// </summary>
        void Add2(ProjectItem project)
        {
            Add(project);
        }

        void Add(List<ProjectItem> projects)
        {
            projects.ForEach(Add2);
        }

        void Remove(List<ProjectItem> projects)
        {
            foreach (var project in projects)
            {
                // A project that is not in the gallery is logged and skipped, and the rest of the
                // list is still removed.
                var model = Controller.Find(project.Id);
                if (model == null)
                {
                    Debug.LogWarning("Can't find and remove project from gallery: " + project.Id + ", Title: " + project.Title);
                    continue;
                }

                Controller.RemoveElement(model);
            }
        }

        bool Change(ProjectItem project)
        {
            // When the id is already in the gallery, the existing element keeps its place and only
            // its Project is swapped.
            var model = Controller.Find(project.Id) as ProjectElementModel;
            if (model == null)
            {
                // this change means that local project (already in gallery before update) should be replaced by cloud one after its sync-ed
                if (project.IsCloud && project.HasCache)
                {
                    // The earlier element is looked up by the cloud project's file path, then
                    // removed and added again under the cloud project's id.
                    var filePath = project.Reference.FilePath;
                    model = Controller.Find(filePath) as ProjectElementModel;
                    if (model == null)
                        return false;

                    Controller.RemoveElement(model);
                    Add2(project);
                    return true;
                }

                return false;
            }

            model.Project = project;
            return true;
        }

        /// <summary>
        /// Void wrapper so List.ForEach can call Change, which returns bool.
        /// </summary>
        void Change2(ProjectItem project)
        {
            Change(project);
        }

        void Change(List<ProjectItem> projects)
        {
            projects.ForEach(Change2);
        }

        /// <summary>
        /// Returns null for a null or empty collection, a full copy when no predicate is given, and
        /// otherwise a new list of the matching elements, sized to the full count.
        /// </summary>
        IList<T> Where<T>(ICollection<T> collection, Func<T, bool> predicate)
        {
            if (collection == null || collection.Count == 0)
                return null;

            if (predicate == null)
                return collection.ToList();

            List<T> result = new List<T>(collection.Count);
            foreach (var element in collection)
            {
                if (predicate(element))
                    result.Add(element);
            }

            return result;
        }

    }
}
