/*
 * Builds a SortingOptionsPicker from three prefabs. The pieces are a header, a two-state tumbler
 * for ascending (true) or descending (false), and one toggle presenter per offered sorting type,
 * sorted by localized caption. The type descriptors are created on the first Create call and
 * reused by later calls until Dispose clears them along with the prefab references. Nine types are
 * offered, and Unread is not among them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using ui6;

namespace issue.sorting
{
    public class SortingOptionsPickerFactory : IDisposable
    {
        /// <summary>
        /// These strings are localization keys, passed through SortingTypeWrapper to
        /// SortingTypePresenter for lookup, not shown as they are.
        /// </summary>
        private const string DateCreatedLocKey = "Date Created";
        private const string PriorityLocKey = "Priority";
        private const string StatusLocKey = "Status";
        private const string DeadlineLocKey = "Deadline";
        private const string AssigneeLocKey = "Assignee";
        private const string LastCommentDateLocKey = "Last Comment Date";
        private const string LastUpdateDateLocKey = "Last Update Date";
        private const string TitleLocKey = "Title";
        private const string ClashCountLocKey = "Clashes count";
        private List<SortingTypeWrapper> dataWrappers;
        private SortingOptionsPickerHeader headerPrefab;
        private TumblerPrefab tumblerPrefab;
        private ToggleStrokeButton presenterPrefab;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="headerPrefab"></param>
        /// <param name="tumblerPrefab"></param>
        /// <param name="presenterPrefab"></param>
        public SortingOptionsPickerFactory(
            SortingOptionsPickerHeader headerPrefab,
            TumblerPrefab tumblerPrefab,
            ToggleStrokeButton presenterPrefab)
        {
            this.headerPrefab = headerPrefab;
            this.tumblerPrefab = tumblerPrefab;
            this.presenterPrefab = presenterPrefab;
        }

        /// <summary>
        /// Создает пикер
        /// </summary>
        /// <returns></returns>
        public SortingOptionsPicker Create()
        {   
            // группа сортировки по типам
            var headerPresenter = new SortingOptionsPickerHeaderPresenter(headerPrefab);
            // Each call builds new presenters, so every picker gets its own widgets even though
            // the descriptors are shared.
            var tumblerPresenter = CreateTumblerPresenter();
            var typePresenters = CreateSortingTypePresenters();
            
            return new SortingOptionsPicker(headerPresenter, tumblerPresenter, typePresenters);
        }

        private TumblerPresenter<bool> CreateTumblerPresenter()
        {
            // The order of the entries sets the order of the tumbler's two states. Their values,
            // true and false, are what GetAscending later reports.
            var list = new List<Tumbler.RefreshData<bool>>();
            
            list.Add(
                new Tumbler.RefreshData<bool>() 
                {
                    localizableCaption = UserText.AscendingSortKey,
                    value = true
                }
            );
            
            list.Add(
                 new Tumbler.RefreshData<bool>() 
                 {
                     localizableCaption = UserText.DescendingSortKey,
                     value = false
                 }
            );
            
            return new TumblerPresenter<bool>(tumblerPrefab, list, null);
        }
        
        private List<SortingTypePresenter> CreateSortingTypePresenters()
        {
            // Lazy creation: the descriptor list is built once per factory and survives until
            // Dispose.
            if(dataWrappers == null)
            {
                dataWrappers = CreateSortingTypeWrappers();
            }
            
            var presenters = new List<SortingTypePresenter>();

            foreach(SortingTypeWrapper data in dataWrappers) {                
                var p = new SortingTypePresenter(data, presenterPrefab, presenterPrefab.height);
                presenters.Add(p);
            }
            
            // Presenters are ordered by localized caption rather than by the order in which they
            // are declared below.
            presenters.Sort((p1, p2) => p1.LocalizedText.CompareTo(p2.LocalizedText));
            
            return presenters;
        }
        
        /// <summary>
        /// Unread is left out, which matches the rule that Unread serves only as a primary,
        /// unread-first option and not as a pickable type.
        /// </summary>
        private List<SortingTypeWrapper> CreateSortingTypeWrappers()
        {
            return new List<SortingTypeWrapper>
            {
                new SortingTypeWrapper(DateCreatedLocKey, SortingType.CreationDate),
                new SortingTypeWrapper(PriorityLocKey, SortingType.Priority),
                new SortingTypeWrapper(StatusLocKey, SortingType.Status),
                new SortingTypeWrapper(DeadlineLocKey, SortingType.Deadline),
                new SortingTypeWrapper(AssigneeLocKey, SortingType.Assignee),
                new SortingTypeWrapper(LastCommentDateLocKey, SortingType.LastCommentDate),
                new SortingTypeWrapper(LastUpdateDateLocKey, SortingType.LastUpdateDate),
                new SortingTypeWrapper(ClashCountLocKey, SortingType.ClashCount),
                new SortingTypeWrapper(TitleLocKey, SortingType.Title),
            };
        }

        /// <summary>
        /// Resets the cache and drops the prefab references. Create depends on the prefabs, so it
        /// is not meant to be called after Dispose.
        /// </summary>
        public void Dispose()
        {
            dataWrappers?.Clear();
            dataWrappers = null;

            headerPrefab = null;
            tumblerPrefab = null;
            presenterPrefab = null;
        }
    }
}
