/*
 * Collects the viewable attachments from all comments of one marker into an ordered list, and
 * tracks which one is current so the viewer can step forward and back through them. Both factory
 * paths scan the marker's comments, then look for the caller that matches the requested attachment
 * or diff link. While the container is active, it listens for comments newly added to the same
 * marker and appends their attachments. A GUID set makes sure no comment is scanned twice.
 * OnContextChanged fires when the current item moves or new callers are appended.
 */
namespace embedded_viewer
{
    using Marker = vim.Marker;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using aux;
    using vim;
    using static vim.Marker;


    public class AttachmentsContainer : IItemsContainer
    {
        public event Action OnContextChanged;


        /// <summary>
        /// Create container in only if theres is any attach.
        /// </summary>
        /// <param name="marker"></param>
        /// <param name="attach"></param>
        /// <returns></returns>
        public static IItemsContainer CreateIfValid(Marker marker, AttachmentComment attach)
        {
            // A container is only useful when the requested attachment was found among the
            // marker's comments, so null is returned when the lookup left current unset.
            IItemsContainer container = new AttachmentsContainer(marker, attach);
            if (container.GetCurrent() != null)
            {
                return container;
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// Create container in only if theres is any attach.
        /// </summary>
        /// <param name="marker"></param>
        /// <param name="diff"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public static IItemsContainer CreateIfValid(Marker marker, DiffComment diff, CDELink link)
        {
            IItemsContainer container = new AttachmentsContainer(marker, diff, link);
            if (container.GetCurrent() != null)
            {
                return container;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Kept in the order the comments were scanned, which sets the order for next and previous.
        /// </summary>
        readonly List<IAttachmentViewerCaller> items = new List<IAttachmentViewerCaller>();

        IAttachmentViewerCaller current;
        /// <summary>
        /// GUIDs of comments already scanned. A comment whose GUID is already here is skipped, so
        /// repeated deliveries of the same comment add no duplicate callers.
        /// </summary>
        HashSet<Guid> messagesGUIDs = new HashSet<Guid>();


        Marker marker;


        private AttachmentsContainer(Marker marker, AttachmentComment attach)
        {
            this.marker = marker;

            AddAttachmentsFromComments(marker, marker.notNullComments());

            // Find returns null when no caller matches, and CreateIfValid treats that as an
            // invalid container.
            current = items.Find(caller => caller.CheckIsThis(attach));
        }




        public AttachmentsContainer(Marker marker, DiffComment diff, CDELink link)
        {
            this.marker = marker;

            AddAttachmentsFromComments(marker, marker.notNullComments());

            current = items.Find(caller => caller.CheckIsThis(diff, link));
        }


        /// <summary>
        /// Activated when viewser shown
        /// </summary>
        void IItemsContainer.Activate()
        {
            // Removing the handler before adding it leaves a single subscription even if Activate
            // runs twice without a Deactivate in between.
            Marker.api.OnCurrentMarkerAddedComments -= Api_OnCurrentMarkerAddedComments;
            Marker.api.OnCurrentMarkerAddedComments += Api_OnCurrentMarkerAddedComments;

            // The handler is attached before the sync is requested, so an added-comments event
            // raised after this point reaches this container.
            Markers2.Instance.SyncComments(marker);
        }



        /// <summary>
        /// Activated when viewer closed
        /// </summary>
        void IItemsContainer.Deactivate()
        {
            Marker.api.OnCurrentMarkerAddedComments -= Api_OnCurrentMarkerAddedComments;
        }


        IViewerCaller IItemsContainer.GetCurrent()
        {
            return current;
        }


        void IItemsContainer.GoNext()
        {
            TrySetConsecutiveItemAsCurrent(true);
        }


        void IItemsContainer.GoPrevious()
        {
            TrySetConsecutiveItemAsCurrent(false);
        }


        void IItemsContainer.GetNextPreviousState(out NextPrevData? state)
        {
            state = new NextPrevData(HasNext(), HasPrevious());
        }


        void IItemsContainer.GetCurrentIndex(out IndexData? state)
        {
            // The index is -1 when current is null or missing; for three items with the second one
            // current, this yields IndexData(1, 3).
            state = new IndexData(GetCurrentIndex(), items.Count);
        }


        bool IItemsContainer.IsIssueItems() => true;


        int GetCurrentIndex()
        {
            // Compares references, so only the very caller object stored in the list matches.
            return items.FindIndex(v => v == current);
        }


        bool HasNext()
        {
            return HasConsecutive(true);
        }


        bool HasPrevious()
        {
            return HasConsecutive(false);
        }


        bool HasConsecutive(bool next)
        {
            return GetConsecutive(next) != null;
        }


        /// <summary>
        /// When no neighbour exists in the chosen direction, current stays as it is and no change
        /// event is raised.
        /// </summary>
        void TrySetConsecutiveItemAsCurrent(bool next)
        {
            var cItem = GetConsecutive(next);
            if (cItem != null)
            {
                current = cItem;
                OnContextChanged?.Invoke();
            }
        }


        IAttachmentViewerCaller GetConsecutive(bool next)
        {
            return ListUtil.FindConsecutiveElem(items, current, next);
        }


        void AddAttachmentsFromComments(Marker marker, List<Comment> comments)
        {
            bool atLeastOneAttachmentHolder = false;
            // ToList runs the GUID filter before any comment is converted; one comment can yield
            // several holders through SelectMany.
            var attachmentHolders =
            comments.Where(cmnt => messagesGUIDs.Add(cmnt.GUID)).ToList()
                    .SelectMany(cmnt => GUIMarkerChat.Convert2CallerHolder(marker, cmnt));

            foreach (var attachmentHolder in attachmentHolders)
            {
                // Holders without an embedded viewer caller are dropped.
                IAttachmentViewerCaller caller = attachmentHolder.TryGetEmbeddedViewerCaller(); //attach holder
                if (caller != null)
                {
                    items.Add(caller);
                    atLeastOneAttachmentHolder = true;
                }
            }

            // Listeners are told only when something was appended. During construction no handler
            // can be attached yet, so the first scan notifies nobody.
            if (atLeastOneAttachmentHolder)
            {
                OnContextChanged?.Invoke();
            }
        }


        private void Api_OnCurrentMarkerAddedComments(Marker marker, List<Comment> comments)
        {
            // Comments for any other marker, and null lists, are ignored.
            if (this.marker == marker && comments != null)
            {
                AddAttachmentsFromComments(marker, comments);
            }
        }
    }
}
