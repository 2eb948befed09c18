/*
 * Two property-panel modes decide what the panel shows for the current selection. ReloadProps
 * shows a no-selection state or a multiple-entities state, or stores a LoadSingleProps for one
 * entity. The loader is only stored there, and Tick starts it on a later call. When loading ends,
 * the mode clears its loader and passes the result to the context. LastInteractedMode prefers the
 * last interacted entity while it is still selected and shows it through a separate context
 * method.
 */
using System.Collections.Generic;
using static SceneBuilder;
using UnityEngine;
using static ralveto.Project.Props5;

namespace PropsHelper
{
    public class DefaultMode : IPropMode
    {
        private ILoader loader;

        PropertiesController.Context context;

        public bool ReactsToLastInteracted => false;

        public DefaultMode(PropertiesController.Context context)
        {
            this.context = context;
        }

        public void Activate() { }
        public void Close() { }

        public void ReloadProps()
        {
            var treeModel = SceneBuilder.Instance?.TreeModel;
            if (treeModel == null)
                return;
            // This returns before StopLoader, so any loader already set stays in place;
            // LastInteractedMode stops the loader first.
            if (treeModel.CountSelected == 0)
            {
                context.SetIsNoItemsSelectedEnabled();
                return;
            }
            StopLoader();
            if (treeModel.CountSelected == 1)
            {
                List<EntityID> entitys = new List<EntityID>();
                // Only the first selected entity is fetched (index 0, count 1).
                treeModel.GetSelected(entitys, 0, 1);
                AddLoader(new LoadSingleProps(entitys[0], HandleEndLoading));
            }
            else
            {
                context.ShowMultyEntities();
            }
        }
        
        /// <summary>
        /// The loader's own StopLoad cancels its request and drops its callback before the
        /// reference is forgotten.
        /// </summary>
        private void StopLoader()
        {
            if (loader != null)
            {
                loader.StopLoad();
            }
            loader = null;
        }

        /// <summary>
        /// Any ILoader can be installed here; the previous one is stopped first, so the mode holds
        /// at most one.
        /// </summary>
        public void AddLoader(ILoader loader)
        {
            StopLoader();
            this.loader = loader;
        }

        private void HandleEndLoading(TreeModelResultAllProps prop)
        {
            // Cleared so the mode holds no finished loader.
            loader = null;
            context.ShowEntity(prop);
        }

        public void Tick()
        {
            // Starts a loader that has not begun; one that declined to start because the tree
            // model was busy is retried on the next Tick.
            if (loader != null && !loader.InProgress)
            {
                loader.TryStart();
            }
        }
    }

    public class LastInteractedMode : IPropMode
    {
        private ILoader loader;

        PropertiesController.Context context;

        bool showLastInteracted = false;

        public bool ReactsToLastInteracted => true;

        public LastInteractedMode(PropertiesController.Context context)
        {
            this.context = context;
        }

        public void Activate() { }
        public void Close() { }

        public void ReloadProps()
        {
            var treeModel = SceneBuilder.Instance?.TreeModel;
            if (treeModel == null)
                return;

            StopLoader();
            if (treeModel.CountSelected == 0)
            {
                context.SetIsNoItemsSelectedEnabled();
                return;
            }
            // For example, with three entities selected and the last interacted one among them,
            // that entity loads with showLastInteracted true. If it is not selected, the three are
            // shown as multiple entities.
            if (treeModel.LastInteracted.HasValue)
            {
                if (treeModel.GetIsSelected(treeModel.LastInteracted.Value))
                {
                    StartLoad(treeModel.LastInteracted.Value, true);
                    return;
                }
            }
            if (treeModel.CountSelected == 1)
            {
                List<EntityID> entitys = new List<EntityID>();
                treeModel.GetSelected(entitys, 0, 1);
                StartLoad(entitys[0], false);
            }
            else
            {
                context.ShowMultyEntities();
            }
        }
        
        private void StopLoader()
        {
            if (loader != null)
            {
                loader.StopLoad();
            }
            loader = null;
        }

        private void StartLoad(EntityID entity, bool lastInteracted)
        {
            // HandleEndLoading uses this to choose which context method shows the result.
            showLastInteracted = lastInteracted;
            AddLoader(new LoadSingleProps(entity, HandleEndLoading));
        }

        public void AddLoader(ILoader loader)
        {
            StopLoader();
            this.loader = loader;
        }

        private void HandleEndLoading(TreeModelResultAllProps prop)
        {
            loader = null;
            if (showLastInteracted)
            {
                context.ShowLastInteractedEntity(prop);
            }
            else
            {
                context.ShowEntity(prop);
            }
        }

        public void Tick()
        {
            if (loader != null && !loader.InProgress)
            {
                loader.TryStart();
            }
        }
    }
}
