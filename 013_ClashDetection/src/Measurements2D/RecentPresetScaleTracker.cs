/*
 * Keeps a most-recent-first list of up to five preset scales. The list is built lazily on the
 * first Use or Get and seeded from the getter passed in, skipping duplicates and stopping at five
 * entries.
 */
using System;
using System.Collections.Generic;

namespace Measurements2D
{
    public class RecentPresetScaleTracker
    {
        private const int MaxElements = 5;
        private LinkedList<ePresetScale> presets;
        private Func<IEnumerable<ePresetScale>> initialListGetter;
        
        public RecentPresetScaleTracker(Func<IEnumerable<ePresetScale>> initialListGetter)
        {
            this.initialListGetter = initialListGetter;
        }


        public void Use(ePresetScale preset)
        {
            if (presets == null)
            {
                CreateList();
            }
            
            // A known preset moves to the front, and a new one goes in front, evicting the oldest
            // when full: from A,B,C,D,E, Use(F) gives F,A,B,C,D while Use(C) gives C,A,B,D,E.
            LinkedListNode<ePresetScale> existedNode = presets.Find(preset);
            if (existedNode == null)
            {
                if (presets.Count == MaxElements)
                {
                    presets.RemoveLast();
                }
                presets.AddFirst(preset);
            }
            else
            {
                presets.Remove(existedNode);
                presets.AddFirst(existedNode);
            }
        }
        
        
        public IEnumerable<ePresetScale> Get()
        {
            if (presets == null)
            {
                CreateList();
            }

            // Enumeration runs over the live list, so calling Use while a Get result is being
            // enumerated makes the LinkedList enumerator throw InvalidOperationException.
            foreach (var preset in presets)
            {
                yield return preset;
            }
        }
        
        
        private void CreateList()
        {
            presets = new LinkedList<ePresetScale>();
            
            if (initialListGetter != null)
            {
                foreach (ePresetScale preset in initialListGetter())
                {
                    if(presets.Contains(preset) == false)
                        presets.AddLast(preset);

                    if (presets.Count == MaxElements)
                        break;
                }
            }
        }
    }
}
