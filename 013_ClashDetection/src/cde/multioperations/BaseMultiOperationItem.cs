/*
 * Models one cloud file or folder that a multi-item operation can select and act on. The
 * non-generic base stores the availability flags, the name and a normalised extension, and
 * declares hooks for loading, offline state and link creation. Each provider subclass implements
 * these hooks by handing its own item object to the loader or changer. The generic layer adds a
 * typed id and defines equality and hashing on that id alone, so selections can be kept in hash
 * sets.
 */
using System.Collections.Generic;
using cde.util;
using static Markers2;

namespace cde.multioperations
{
    /// <summary>
    /// Two items are equal when an object of this generic type holds an equal id, whatever the
    /// concrete subclass. For example, two string-keyed items from different providers with the
    /// same id string compare equal.
    /// </summary>
    public abstract class BaseMultiOperationItem<ID> : BaseMultiOperationItem
    {
        private ID id;

        public BaseMultiOperationItem(ID id, bool isFolder, string name, CDEItemFlags flags, string fileExtension = null) : base(isFolder, name, flags, fileExtension)
        {
            this.id = id;
        }

        public override bool Equals(object other)
        {
            if (!(other is BaseMultiOperationItem<ID> otherItem))
            {
                return false;
            }

            // Equality uses the default ordering comparer returning zero. For Nullable ids, two
            // null ids compare equal.
            return Comparer<ID>.Default.Compare(id, otherItem.id) == 0;
        }

        /// <summary>
        /// Hashes only the id, matching Equals, so equal items fall into the same hash-set bucket.
        /// </summary>
        public override int GetHashCode() => id.GetHashCode();
    }

    public abstract class BaseMultiOperationItem
    {
        private CDEItemFlags flags;

        /// <summary>
        /// True when the AvailableOffline bit is set in the flags given at construction; the flags
        /// never change afterwards.
        /// </summary>
        public bool IsMAO => (flags & CDEItemFlags.AvailableOffline) != 0;

        public bool IsConvertedToSheet => (flags & CDEItemFlags.Has2DSheet) != 0;

        public bool IsFolder { get; }

        public string Name { get; }

        public string FileExtension { get; }

        protected BaseMultiOperationItem(bool isFolder, string name, CDEItemFlags flags, string fileExtension)
        {
            this.flags = flags;
            IsFolder = isFolder;
            Name = name;
            // Folders always get an empty extension, and a null or empty extension becomes empty,
            // so FileExtension is never null.
            FileExtension = (IsFolder || string.IsNullOrEmpty(fileExtension)) ? string.Empty : fileExtension;
        }


        /// <summary>
        /// Method <c>SetAvailableOffline</c> changes item status to AvailableOffline
        /// Method must look like:
        /// <c>changer.SetAvailableOffline(cloudItem, isAvailableOffline);</c>
        /// </summary>
        /// <param name="changer">MAOStateChanger</param>
        /// <param name="isAvailableOffline">isAvailableOffline</param>
        public abstract void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline);

        /// <summary>
        /// Method LoadIn should load selectedItem.
        /// Method must look like:
        /// <c>loader.Load(item)</c>
        /// </summary>
        /// <param name="loader">IMultiOperationFileLoader</param>
        public abstract void LoadIn(IMultiOperationFileLoader loader);

        /// <summary>
        /// Method <c>ToCDELink</c> creates CDELink
        /// </summary>
        /// <returns>CDELink</returns>
        public abstract VimCdeLinkData? ToCDELink();

        /// <summary>
        /// Redeclared abstract so every item type must define identity, which the generic layer
        /// does from the id.
        /// </summary>
        public abstract override bool Equals(object other);
        public abstract override int GetHashCode();
    }
}
