/*
 * Resolves the unique id for an exported link from previously stored merge data. UpdateLink
 * validates its inputs and asks a subclass to find the matching stored entry, then consumes that
 * entry and picks or generates an id. It then lets the subclass adjust the link, writes the id
 * onto the link and reports the evvirel id.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using vim;

namespace vimexp
{
    public abstract class LinkMergerBase : ILinkMerger
    {
        protected CadMergeData MergeData { get; }

        protected LinkMergerBase(CadMergeData data)
        {
            MergeData = data;
        }

        /// <summary>
        /// The default rule rejects only null, and UpdateLink throws ArgumentException when this
        /// check fails.
        /// </summary>
        protected virtual bool IsValidModel(CadModelMergeData origModelData)
        {
            return origModelData != null;
        }

        public virtual void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
        {
            if (link == null)
                throw new ArgumentNullException(nameof(link));

            if (!IsValidModel(modelTag))
                throw new ArgumentException("Input model tag is invalid", nameof(modelTag));

            string modelName = GetModelName(modelTag);
            var mergeItem = FindMergeDataByTag(modelTag);
            ulong uniqueId;
            if (mergeItem != null)
            {
                // The matched entry is removed so a later call for another link cannot claim the
                // same stored ids.
                MergeData.models.Remove(mergeItem);
                uniqueId = mergeItem.uniqueId;
                if (uniqueId != 0)
                    Log.Write($"Found merge data for '{modelName}'. UniqueId = {uniqueId}");
                else
                {
                    // A stored id of zero counts as absent. Example: an entry with uniqueId 0 and
                    // evvirelId 0 gets a fresh random id, which also becomes evvirelId.
                    uniqueId = ScenesMerger.GenerateRandomUniqueId();
                    Log.Write($"Found merge data for '{modelName}', but UniqueId is 0. New UniqueId = {uniqueId}");
                }
            }
            else
            {
                uniqueId = ScenesMerger.GenerateRandomUniqueId();
                Log.Write($"Merge data for '{modelName}' not found. New UniqueId = {uniqueId}");
            }

            UpdateLinkImpl(modelTag, link);

            // A stored non-zero evvirelId wins; otherwise it equals the unique id.
            evvirelId = mergeItem != null && mergeItem.evvirelId != 0 ? mergeItem.evvirelId : uniqueId;
            Log.Write($"EvvirelId = {evvirelId}");

            // This is written only after UpdateLinkImpl returns, so the subclass still sees the
            // link's earlier unique_id.
            link.unique_id = uniqueId;
        }

        protected abstract CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag);
        protected abstract string GetModelName(CadModelMergeData modelMergeData);
        protected abstract void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link);
    }
}
