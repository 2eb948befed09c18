/*
 * Runs one loader and turns its CDE status into events for the viewer. The first load and every
 * retry raise OnLoading before calling the loader, and each result is dispatched by status.
 * Success, body-null and unknown error end the attempt. Offline, no access, no login and server
 * error pass Retry, so a listener can start another attempt with the same loader.
 */
using System;
using UnityEngine;

namespace loader
{
    public class EmbeddedDocumentFileLoader<ASYNC_DATA> : ILoaderProcess where ASYNC_DATA : IHasDataOrCdeResult<FileLoadResult?>
    {
        public event Action OnLoading;

        public event Action<FileLoadResult> OnSuccess;

        public event Action<FileLoadResult?, Action> OnOffline;

        public event Action<FileLoadResult?, Action> OnNoLogin;

        public event Action<FileLoadResult?, Action> OnServerError;

        public event Action<FileLoadResult?, Action> OnNoAccess;

        public event Action OnBodyNull;

        public event Action<string> OnUnknownError;

        private ILoader<ASYNC_DATA> loader;

        public EmbeddedDocumentFileLoader(ILoader<ASYNC_DATA> loader)
        {
            this.loader = loader;
        }

        public void Load()
        {
            Retry();
        }

        private void Retry()
        {
            FireOnLoading();

            loader.Load(OnCloudResult);
        }

        private void OnCloudResult(ASYNC_DATA info)
        {
            ProcessCallbackInfo(info);
        }

        private void ProcessCallbackInfo(IHasDataOrCdeResult<FileLoadResult?> data)
        {
            switch (data.GetResult(out FileLoadResult? info))
            {
                case CdeResult.SUCCESS:

                    // A SUCCESS status without data is reported as an unknown error rather than a
                    // success.
                    if(info != null)
                    {
                        OnSuccess?.Invoke(info.Value);
                    }
                    else
                    {
                        OnUnknownError?.Invoke("Invalid data");
                    }
                    break;
                case CdeResult.OFFLINE:
                    OnOffline?.Invoke(info, Retry);
                    break;
                case CdeResult.SHEET_BODY_NULL:
                    OnBodyNull?.Invoke();
                    break;
                case CdeResult.NO_ACCESS:
                    OnNoAccess?.Invoke(info, Retry);
                    break;
                case CdeResult.NO_LOGIN:
                    OnNoLogin?.Invoke(info, Retry);
                    break;
                case CdeResult.SERVER_ERROR:
                    OnServerError?.Invoke(info, Retry);
                    break;
                case CdeResult.UNKNOWN_ERROR:
                    // The message is the result's extra error text, which can be null.
                    OnUnknownError?.Invoke(data.GetExtraErrorText());
                    break;
            }
        }

        private void FireOnLoading()
        {
            OnLoading?.Invoke();
        }
    }
}
