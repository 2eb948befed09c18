/*
 * Loads a marker's attachment comment through Marker.api and hands it on either as a raw
 * AmazonFileResult or converted to a CDE file result. Both interface implementations route to one
 * private Load. That method passes the handler to the request callback, or calls it right away
 * with an unexpected-error result when the marker or comment is missing.
 */
using UnityEngine;
using vim;
using System;


namespace loader
{
    using Marker = vim.Marker;
    /// <summary>
    /// Pairs the service result with the downloaded path and an optional sync date;
    /// CreateUnexpectedError sets both the path and the date to null.
    /// </summary>
    public struct AmazonFileResult
    {
        public readonly amazon.lib.ResultInfo amazonResult;

        public readonly string path;

        public readonly DateTime? syncDate;

        public AmazonFileResult(amazon.lib.ResultInfo amazonResult, string path, DateTime? syncDate)
        {
            this.amazonResult = amazonResult;
            this.path = path;
            this.syncDate = syncDate;
        }

        public static AmazonFileResult CreateUnexpectedError()
        {
            return new AmazonFileResult(new amazon.lib.ResultInfo(amazon.lib.Result.UnExpectedError, null, null), null, null);
        }
    }

    internal class AttachmentFileLoader : ILoader<AmazonFileResult>, ILoader<ICdeFileResult>
    {
        private Marker marker;
        private Marker.AttachmentComment comment;

        public AttachmentFileLoader(MarkerAttach attach)
        {
            this.marker = attach.marker;
            this.comment = attach.comment;
        }
        
        void ILoader<ICdeFileResult>.Load(System.Action<ICdeFileResult> loadHandler)
        {
            // Helper.Convert2CdeResult maps the raw result to CDE status codes before the handler
            // sees it.
            Load(res => loadHandler?.Invoke(Helper.Convert2CdeResult(res)));
        }

        void ILoader<AmazonFileResult>.Load(System.Action<AmazonFileResult> loadHandler)
        {
            Load(loadHandler);
        }


        private void Load(System.Action<AmazonFileResult> loadHandler)
        {
            if (marker != null && comment != null)
            {
                Action< amazon.lib.ResultInfo, string> onLoadAction = (res, path) =>
                {
                    // The sync date is null here, so a non-success result that still has a path
                    // becomes an offline copy with no date.
                    loadHandler?.Invoke(new AmazonFileResult(res, path, null));
                };

                Marker.api.RequestAttachment(marker, comment, false, onLoadAction);
            }
            else
            {
                if (marker == null || comment == null)
                {
                    Debug.LogWarning("Exception: LoadableAttachmentImage marker or comment == null");
                }
                else
                {
                    Debug.LogWarning("Exception: LoadableAttachmentImage unsupported img type");
                }
                // The handler is still called in the failure case, so callers waiting on it are
                // not left without a result.
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError());

                return;
            }
        }
    }
}
