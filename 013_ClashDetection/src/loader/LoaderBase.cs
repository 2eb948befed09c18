/*
 * Loaders that report their results through callbacks. PdfPageLoader renders one page of a vector
 * document into a sheet view and can first ask for the page count, so that a stored index past the
 * end falls back to the first page. SheetDocFileLoader requests a sheet body's content through
 * RevisionControl and turns the reply into a CDE result; a missing body or a null document
 * produces an error result instead of a request.
 */
using System;
using ralveto;
using static ralveto.Project;

namespace loader
{
    internal class PdfPageLoader : ILoader<PageResult>
    {
        private readonly PDVFSheetView5 view;
        private readonly string path;
        private readonly Page page;
        private readonly bool tryLoadFirstPage;
        private readonly bool multipage;

        public PdfPageLoader(PDVFSheetView5 view, string path, bool multipage, Page page, bool tryLoadFirstPage)
        {
            this.view = view;
            this.path = path;
            this.page = page;
            this.multipage = multipage;
            this.tryLoadFirstPage = tryLoadFirstPage;
        }

        void ILoader<PageResult>.Load(Action<PageResult> loadHandler)
        {
            // With tryLoadFirstPage the page count is fetched asynchronously first; otherwise the
            // stored index is used unchecked.
            if (tryLoadFirstPage)
            {
                VectorDocumentProcessor.Instance.AsyncGetDocumentPagesCount(path, val => Load_OR_TryLoadFirstPage(val, loadHandler));
            }
            else
            {
                int iP = page.index;
                LoadPage(iP, loadHandler);
            }  
        }

        private void Load_OR_TryLoadFirstPage(int? countV, Action<PageResult> loadHandler)
        {
            if (countV.HasValue)
            {
                int i = page.index;
                // An index equal to or beyond the count falls back to page 0; for example, index 5
                // with a count of 3 loads page 0.
                if (i >= countV.Value)
                    i = 0;
                LoadPage(i, loadHandler);
            }
            else
            {
                // A null count means the page count could not be obtained, so the load is reported
                // as Unexpected with no page.
                loadHandler?.Invoke(new PageResult(null, VectorDocumentProcessor.OpenResultCode.Unexpected));
            }
        }

        private void LoadPage(int pageIndexToLoad, Action<PageResult> loadHandler)
        {
            // The page is rendered at scale 1 with a zero offset and keeps the page's stored
            // rotation.
            view.Refresh(path, multipage, pageIndexToLoad, 1f, UnityEngine.Vector2.zero, page.rotation,
                result =>
                {
                    // The page index is reported only when the open result is Success, otherwise it is
                    // null.
                    var i = result == VectorDocumentProcessor.OpenResultCode.Success ? pageIndexToLoad : (int?) null;
                    loadHandler?.Invoke(new PageResult(i, result));
                });
        }
            
    }

    internal class SheetDocFileLoader : ILoader<ICdeFileResult> 
    {
        private Sheet sheetDocument;
        private Sheet sheet;
        private ProgressAsync progress;

        public SheetDocFileLoader(Sheet sheetDocument, ProgressAsync progress = null )
        {
            this.sheetDocument = sheetDocument;
            this.progress = progress;
        }

        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            Load(loadHandler);
        }

        private void Load(Action<ICdeFileResult> loadHandler)
        {
            if(sheetDocument != null) 
            {
                if (SheetsHelper.IsExistBody(sheetDocument))
                {
                    amazon.lib.RevisionControl.Prj4_RequestContent(
                        sheetDocument.Body, 
                        ContentSubtype.Sheet, 
                        (info, path ) => 
                            {
                                // The sync date is derived by CdeHelper from the body's CDE link
                                // cache file extension and passed along with the content.
                                var syncDate = CdeHelper.GetSyncDate(sheetDocument.GetBodyCDELinkCacheFileExt());
                                loadHandler?.Invoke(Helper.Convert2CdeResult(new AmazonFileResult(info, path, syncDate)));
                            },
                        progress, -1, 1
                    );
                }    
                else 
                {
                    // A document without a body reports SHEET_BODY_NULL with no path rather than
                    // requesting content.
                    loadHandler?.Invoke(new CdePathResult(null, CdeResult.SHEET_BODY_NULL, null));
                }
            }
            else 
            {
                // A null document is logged and still produces an unexpected-error result, so the
                // caller always gets a callback.
                UnityEngine.Debug.LogError($"Exception: [SheetDocLoader] sheetDocument is null");
                loadHandler?.Invoke(Helper.Convert2CdeResult(AmazonFileResult.CreateUnexpectedError()));
            }   
        }
    }
}
