/*
 * Fetches quick attribute values for a set of entities and returns them indexed by attribute hash.
 * GetPropertiesOfEntity queues the read as a tree-model operation and awaits it. It then builds
 * one EntitiesProps per returned item, each holding a hash-to-value dictionary, and passes the
 * list to the callback. Callers look values up by hash through GetAttrib.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;

namespace PropsHelper
{
	public static class PropertiesFavoritePropGetter
	{
        private static List<PropertyData> outData;
        static bool isInit = false;

        private static void Init()
        {
            if (isInit)
                return;
            isInit = true;
            outData = new List<PropertyData>();
        }

        /// <summary>
        /// Because this is async void, the caller gets no task and learns of completion only
        /// through the callback. When the result has no items, the callback still runs with an
        /// empty list.
        /// </summary>
        public static async void GetPropertiesOfEntity(List<EntityID> entities, List<AttribBase> attribs, Action<GetPropertiesOfEntityResult> callback)
        {
            Init();
            var task = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation("Fav Props: GetPropertiesOfEntity", (cancelToken) =>
            SelectionInspector.treeModel.GetQuickAttribValuesAsync(entities, attribs, cancelToken));
            List<EntitiesProps> list = new List<EntitiesProps>();
            if (task.Items != null)
            {
                foreach (var item in task.Items)
                {
                    Dictionary<long, AttribValue> props = new Dictionary<long, AttribValue>();
                    foreach (var value in item.Props)
                    {
                        // Assigning by index means a repeated hash keeps its last value instead of
                        // throwing.
                        props[value.Attrib.Hash] = value;
                    }
                    list.Add(new EntitiesProps(item.EntityID, props));
                }
            }
            callback?.Invoke(new GetPropertiesOfEntityResult(list));
        }
	}

    public struct GetPropertiesOfEntityResult
    {
        public List<EntitiesProps> entities;
        public GetPropertiesOfEntityResult(List<EntitiesProps> list)
        {
            this.entities = list;
        }
    }

    public struct EntitiesProps
    {
        public EntityID entity;

        private Dictionary<long, AttribValue> properties;

        public EntitiesProps(EntityID ent, Dictionary<long, AttribValue> props)
        {
            this.entity = ent;
            this.properties = props;
        }

        public AttribValue GetAttrib(long hash)
        {
            // Returns the default value when the hash is absent, so callers must handle a missing
            // entry.
            properties.TryGetValue(hash, out AttribValue attrib);
            return attrib;
        }
    }
}
