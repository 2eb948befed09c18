/*
 * Base class for viewer items that show one marker attachment. It keeps the attachment and a name
 * property filled from the attached comment's file name. It answers every IViewerItem member with
 * a fixed value: no revisions, no history IDs, a latest-version flag that stays true, no gallery
 * or offline connections, and a Close that does nothing. Subclasses only supply the export
 * connection.
 */
namespace embedded_viewer
{
    using loader;

    public abstract class AttachmentViewerItemBase : IViewerItem
    {
        protected readonly MarkerAttach attach;
        protected readonly EventedProperty<string> nameProp;
        private readonly EventedProperty<bool?> IsLatestRevisionProp = new EventedProperty<bool?>(true);
        /// <summary>
        /// One property holding null is returned for both HistoryID and HistoryIDAux.
        /// </summary>
        private readonly EventedProperty<string> nulId = new EventedProperty<string>(null);

        public abstract IIconButtonConnection GetExportConnection();

        public AttachmentViewerItemBase(MarkerAttach attach)
        {
            this.attach = attach;
            nameProp = new EventedProperty<string>(attach.comment.Filename);
        }

        IGetEventedProperty<string> IViewerItem.HistoryID => nulId;
        IGetEventedProperty<string> IViewerItem.HistoryIDAux => nulId;
        void IViewerItem.Close() { }
        bool IViewerItem.SupportsRevisions => false;
        RevisionStory.IRevisionsHolder IViewerItem.CreateNewRevisionsHolder() => null;
        IGetEventedProperty<string> IViewerItem.GetNameProp() => nameProp;
        IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp() => IsLatestRevisionProp;
        IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection() { return null; }
        IGetEventedProperty<bool> IViewerItem.IsOfflineProp() { return null; }
        IGetEventedProperty<System.DateTime?> IViewerItem.OfflineSyncDateProp() { return null; }
        IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection() { return null; }
    }
}
