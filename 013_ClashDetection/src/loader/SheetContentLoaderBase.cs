/*
 * Success-handling pieces for sheet and file loads. SheetSuccessHandler keeps the target rect, a
 * margin source and a combined ready callback. The two version wrappers store the version given
 * through HandleLoadedVersion and, on FireReady, notify version listeners first and then pass the
 * result to the wrapped handler, which also receives their success subscriptions.
 * HandleLoadedVersion has to run before FireReady, or listeners receive null version values.
 */
using amazon.lib;
using UnityEngine;
using System;
using static ralveto.Project;

namespace loader
{
    public struct SheetLoadInputG< DATA >
    {
        public DATA data { get; private set; }
        public bool useMulipagedViewer { get; private set; }
        public Page page { get; private set; }
        public bool tryLoadFirstPage { get; private set; }
        public ISheetSuccessHandler successHandler { get; private set; }

        public SheetLoadInputG(DATA data, bool useMulipagedViewer, Page page, bool tryLoadFirstPage, ISheetSuccessHandler successHandler)
        {
            this.data = data;
            this.useMulipagedViewer = useMulipagedViewer;
            this.page = page;
            this.tryLoadFirstPage = tryLoadFirstPage;
            this.successHandler = successHandler;
        }

    }

    public class SheetSuccessHandler : ISheetSuccessHandler
    {
        Rect? rect;
        private Func< RectOffset > marginsGetter;
        private Action<SheetFileLoadResult> OnReady;


        public SheetSuccessHandler(Rect? rect, Func<RectOffset> marginsGetter)
        {
            this.rect = rect;
            this.marginsGetter = marginsGetter;
            OnReady = null;
        }

        Rect? ISheetSuccessHandler.rect => rect;
        
        RectOffset ISheetSuccessHandler.GetMargins() {
            // Without a getter, an empty RectOffset is returned instead of null.
            return marginsGetter != null ? marginsGetter.Invoke() : new RectOffset();
        }

        void ISheetSuccessHandler.AddSuccessHandler( Action< SheetFileLoadResult > onReady ) 
        {
            // Handlers accumulate and cannot be removed here; each one runs on every FireReady.
            OnReady += onReady;
        }

        void ISheetSuccessHandler.FireReady(SheetFileLoadResult data)
        {
            OnReady?.Invoke(data);
        }
    }

    public struct SheetUUID
    {
        /// <summary>
        /// Chains to the default constructor so the auto-property can be assigned inside a struct.
        /// </summary>
        public SheetUUID(string uuid) : this()
        {
            this.uuid = uuid;
        }

        public string uuid { get; private set; }
    }

    public class VersionSuccessHandlerWrapper<T> : IFileSuccessHandler, IVersionTarget where T : IFileSuccessHandler
    {
        Action<string, long?> OnVersionReady;
        protected T simpleHandler;
        string version;
        long? versionNumber;

        public VersionSuccessHandlerWrapper(T simpleHandler)
        {
            this.simpleHandler = simpleHandler;
        }

        public void HandleLoadedVersion(string version, long? versionNumber)
        {
            this.version = version;
            this.versionNumber = versionNumber;
        }

        public void AddVersionSuccessHandler(Action<string, long?> onReady)
        {
            OnVersionReady += onReady;
        }

        void IFileSuccessHandler.AddSuccessHandler(Action<FileLoadResult> onReady)
        {
            simpleHandler.AddSuccessHandler(onReady);
        }

        void IFileSuccessHandler.FireReady(FileLoadResult fileRes)
        {
            // Version listeners run before the inner success handlers, so the version is known
            // when the file result arrives.
            OnVersionReady?.Invoke(version, versionNumber); 
            simpleHandler.FireReady(fileRes);
        }
    }

    public class CdeSheetSuccessHandler: ISheetVersionSuccessHandler, IVersionTarget, ISheetSuccessHandler
    {
        Action< string, long? > OnVersionReady;
        ISheetSuccessHandler simpleHandler;
        string version;
        long? versionNumber;


        public CdeSheetSuccessHandler( ISheetSuccessHandler simpleHandler )
        {
            this.simpleHandler = simpleHandler;
        }

        public void AddVersionSuccessHandler( Action< string, long? > onReady ) 
        {
            OnVersionReady += onReady;
        }

        Rect? ISheetSuccessHandler.rect => simpleHandler.rect;

        RectOffset ISheetSuccessHandler.GetMargins()
        {
            return simpleHandler.GetMargins();
        }

        void IVersionTarget.HandleLoadedVersion(string version, long? versionNumber)
        {
            this.version = version;
            this.versionNumber = versionNumber;
        }

        void ISheetSuccessHandler.AddSuccessHandler(Action<SheetFileLoadResult> onReady)
        {
            simpleHandler.AddSuccessHandler(onReady);
        }

        void ISheetSuccessHandler.FireReady(SheetFileLoadResult data)
        {
            // Same order as the file wrapper: version first, then the wrapped sheet handler.
            OnVersionReady?.Invoke(version, versionNumber);  
            simpleHandler.FireReady(data);
        }

    }
}
