/*
 * Adds helper members to the two location classes: detecting and building a CDE link from a
 * record's provider, creating placeholder records, reporting sizes, and comparing records.
 * IsLocalEquals compares only identity (the CDE provider and id, and the file name), while
 * IsFilesEquals also requires equal local and cloud hashes, sizes and flags. The collection
 * comparison applies the per-item identity check pairwise in list order.
 */
using System;
using System.Collections.Generic;
using ralveto.scene;

namespace vim
{
    public partial class ItemLocation
    {
        [Hidden]
        public bool IsCDELink
        {
            get
            {
                // A record counts as a link only when cde_provider is non-null and non-empty.
                // cde_file_id is not consulted here.
                return !string.IsNullOrEmpty(cde_provider);
            }
        }

        /// <summary>
        /// Returns null when there is no project, the project is disposed, or the record is not a
        /// link. Otherwise it builds a new link object on every call.
        /// </summary>
        public ralveto.Project.CDELink GetCDELink(ralveto.Project project)
        {
            if (project == null || project.IsDisposed || !IsCDELink)
                return null;
            return new ralveto.Project.CDELink(project, this);
        }

        /// <summary>
        /// Fills the list with default records, so count 0 gives an empty list. A negative count
        /// makes the List constructor throw.
        /// </summary>
        public static List<ItemLocation> CreateEmptyList(int count)
        {
            var lst = new List<ItemLocation>(count);
            for (int i = 0; i < count; i++)
            {
                lst.Add(new ItemLocation());
            }
            return lst;
        }

        [Hidden]
        public long sizeKB { get { return size / 1024; } }

        /// <summary>
        /// Two nulls are equal, and one null is unequal. After that, every stored field must match.
        /// </summary>
        public static bool IsFilesEquals(ItemLocation item0, ItemLocation item1)
        {
            if (item0 == null && item1 != null)
                return false;
            if (item0 != null && item1 == null)
                return false;
            if (item0 == null && item1 == null)
                return true;

            // CDE
            if (!string.IsNullOrEmpty(item0.cde_provider))
            {
                // Provider and id are compared ordinally and case-sensitively, and only when item0
                // has a provider. If item0's provider is empty, item1's CDE fields are not
                // checked.
                if (!string.Equals(item0.cde_provider, item1.cde_provider))
                    return false;
                if (!string.Equals(item0.cde_file_id, item1.cde_file_id))
                    return false;
            }
            // File names ignore case using invariant culture, so "A.rvt" and "a.RVT" match.
            if (!string.Equals(item0.file_name, item1.file_name, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (item0.hash != item1.hash)
                return false;
            if (item0.size != item1.size)
                return false;

            // The cloud-side values must also match, so two records for the same local file differ
            // if only their cloud state differs.
            if (item0.cloud_hash != item1.cloud_hash)
                return false;
            if (item0.cloud_size != item1.cloud_size)
                return false;
            if (item0.cloud_flags != item1.cloud_flags)
                return false;
            return true;
        }
        /// <summary>
        /// Identity-only comparison. It uses the same null and CDE rules as IsFilesEquals but
        /// ignores hashes, sizes and flags.
        /// </summary>
        public static bool IsLocalEquals(ItemLocation item0, ItemLocation item1)
        {
            if (item0 == null && item1 != null)
                return false;
            if (item0 != null && item1 == null)
                return false;
            if (item0 == null && item1 == null)
                return true;

            // CDE
            if (!string.IsNullOrEmpty(item0.cde_provider))
            {
                if (!string.Equals(item0.cde_provider, item1.cde_provider))
                    return false;
                if (!string.Equals(item0.cde_file_id, item1.cde_file_id))
                    return false;
            }

            return string.Equals(item0.file_name, item1.file_name, StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// A null list gives 0, and an empty list also gives 0.
        /// </summary>
        public static long FilesSize(List<vim.ItemLocation> lst)
        {
            if (lst == null)
                return 0;
            long size = 0;
            foreach (var item in lst)
                size += item.size;
            return size;
        }
    }

    public partial class ItemsLocation
    {
        /// <summary>
        /// Sums the entries' byte sizes through ItemLocation.FilesSize, so a null items list
        /// reports 0.
        /// </summary>
        public long FilesSize
        {
            get
            {
                return vim.ItemLocation.FilesSize(items);
            }
        }

        /// <summary>
        /// Unlike a parsed instance, items is always non-null here and holds count default records.
        /// </summary>
        public static ItemsLocation CreateEmpty(int count)
        {
            var res = new ItemsLocation();
            res.items = new List<ItemLocation>(count);
            for (int i = 0; i < count; i++)
            {
                res.items.Add(new ItemLocation());
            }
            return res;
        }

        /// <summary>
        /// Equal when both wrappers are null, or both items lists are null, or the lists have the
        /// same length and each pair at the same index matches by IsLocalEquals.
        /// </summary>
        public static bool IsLocalEquals(ItemsLocation items0, ItemsLocation items1)
        {
            if (items0 == null && items1 != null)
                return false;
            if (items0 != null && items1 == null)
                return false;
            if (items0 == null && items1 == null)
                return true;

            if (items0.items == null && items1.items != null)
                return false;
            if (items0.items != null && items1.items == null)
                return false;
            if (items0.items == null && items1.items == null)
                return true;

            // Order matters: the same records in a different order compare unequal.
            if (items0.items.Count != items1.items.Count)
                return false;

            var count = items0.items.Count;
            for (int i = 0; i < count; i++)
                if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
                    return false;

            return true;
        }
    }
}
