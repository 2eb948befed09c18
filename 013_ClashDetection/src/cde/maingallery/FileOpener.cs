/*
 * Opens a gallery item the user picked. A sheet goes to the fullscreen sheet view. A file type
 * that the embedded viewer supports is shown in that viewer together with its sibling items, so
 * the user can page between them. Anything else is handed to the loading popup. TargetData pairs
 * the picked model with an optional revision, which is applied only to that model and not to the
 * siblings.
 */
using System.Collections.Generic;
using ralveto.db;
using aux;

namespace cde.maingallery
{
    public static class FileOpener
    {
        public struct TargetData
        {
            public readonly NN<IMainGalleryItemModel> modelNN;
            public readonly embedded_viewer.RevisionItemStruct revision;

            public TargetData(NN<IMainGalleryItemModel> targetModelNN, embedded_viewer.RevisionItemStruct targetData)
            {
                this.modelNN = targetModelNN;
                this.revision = targetData;
            }
        }

        public static void TryOpen(IEnumerable<IMainGalleryItemModel> models, TargetData target, bool openAsDoc)
        {
            List<embedded_viewer.IViewerCaller> allCallers = new List<embedded_viewer.IViewerCaller>();
            int? currentCallerIndex = null;

            IMainGalleryItemModel targetModel = target.modelNN.nn;

            // The sheet view is used only when not forced to open as a document, the item has a
            // sheet, and no project revision was requested; a requested revision falls through to
            // the viewer path.
            if (!openAsDoc && targetModel.sheetDoc != null && target.revision.projRev == null)
            {
                //open sheet
                var openOptions = new SheetOpenData(targetModel.sheetDoc.UUID, SheetFullscreenLogic.lastModeType, true);

                LSingleton<SheetFullscreenLogic>.Instance.Open(openOptions);
            }
            else if (IsEmbeddedFileOpenSupported(targetModel).HasValue)
            {
                // Builds one viewer caller per model that supports it, in the same order as
                // models, so paging in the viewer follows the gallery order.
                foreach (IMainGalleryItemModel model in models)
                {
                    bool isTargetModel = (model == targetModel);

                    embedded_viewer.IViewerCaller caller = null;
                    // Only the target gets the requested revision; for the other models null is
                    // passed down.
                    ICdeFile cdeFile = isTargetModel ? target.revision.cdeFile : null;
                    ProjectRev projRev = isTargetModel ? target.revision.projRev : null;

                    var sheetNN = GeneralHelper.CreateNN(model.sheetDoc);
                    if (sheetNN.HasValue)
                    {
                        caller = CdeHelper.GetSheetViewerCaller(sheetNN.Value, new embedded_viewer.RevisionItemStruct(projRev, cdeFile)).nn;
                    }
                    else
                    {
                        var fileSp = IsEmbeddedFileOpenSupported(model);
                        // Falls back to a new file object built from the model when no revision
                        // file was given.
                        var cdef = cdeFile ?? model.CreateCdeFile();
                        caller = CdeHelper.TryGetCdeViewerCaller(fileSp, cdef);
                    }

                    if (caller != null)
                    {
                        allCallers.Add(caller);
                        if (isTargetModel)
                        {
                            // Records the target's position among the callers. For example, with
                            // models A, B and C where B yields no caller and C is the target, the
                            // list is [A, C] and the index is 1.
                            currentCallerIndex = allCallers.Count - 1;
                        }
                    }
                }
            }

            // The viewer is shown only if a caller was built for the target, and it starts at that
            // caller.
            if (currentCallerIndex.HasValue && currentCallerIndex.Value >= 0 && allCallers.Count >= 0)
            {
                embedded_viewer.StaticViewerItemsContainer patchViewerOptions = new embedded_viewer.StaticViewerItemsContainer(allCallers, currentCallerIndex.Value, false);
                LSingleton<embedded_viewer.Controller>.Instance.Show(patchViewerOptions, null);
            }
            else if (targetModel.IsFolder)
            {
                UnityEngine.Debug.LogError("Exception: unexpected - folder");
            }
            else
            {
                // Reached when no viewer caller was recorded for the target; uses the revision's
                // file if one was given.
                ICdeFile cdef = target.revision.cdeFile ?? targetModel.CreateCdeFile();
                LoadingPopupController.Instance.Load(cdef);
            }
        }

        private static embedded_viewer.EmbeddedShowType? IsEmbeddedFileOpenSupported(IMainGalleryItemModel item)
        {
            // Folders yield null; otherwise the answer depends only on the item's name, as judged
            // by CdeHelper.IsEmbeddedType.
            return item.IsFolder ? (embedded_viewer.EmbeddedShowType?)null : CdeHelper.IsEmbeddedType(item.Name);
        }
    }
}
