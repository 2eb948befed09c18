/*
 * Bridges the CAD host and an issue service in both directions. Outward, TryCreateNewIssueRequest
 * captures the screen into two resized image buffers and packs the current selection into a
 * serialized visual operation. It then records either the 3D camera or the active sheet on a new
 * request. Inward, OnIssue2DShow searches the model's attachments recursively to open the sheet an
 * issue names. OpMarkerView leaves a sheet for a design model, restores the camera, rebuilds a
 * clip box from the section planes and reapplies the selection. Every view lookup uses the active
 * view number from the native helper, so each call acts on whichever view is active at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using Switchback = vim.Switchback;
using DorviLin;
using vim;
using static Bentley.MstnPlatformNET.Session;
using ralveto;
using System.Linq;
using Bentley.DgnDisplayNET;
using vimexp;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using Level = Bentley.Interop.MicroStationDGN.Level;

namespace Evvirel
{
    class IssueTracker
    {
        public static ElementAgendaDisplayable agenda;

        /// <summary>
        /// Native call that clears the whole selection set; ApplySelection runs it first so that an
        /// issue's selection replaces what the user had selected instead of adding to it.
        /// </summary>
        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mdlSelect_freeAll();

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CreateScreenShot(int view_num);

        /// <summary>
        /// Takes the native pointer of a ViewInformation, so that object must stay alive during the
        /// call; ApplySectionBoxFromMarker calls it with isClip true and the id of a freshly built
        /// bounding solid.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ApplyClipElement(IntPtr vinfo, bool isClip, ElementId elementId);

        /// <summary>
        /// ApplySelection calls this with true to isolate and with false otherwise, so isolation
        /// left over from an earlier issue is switched off whenever a new one does not ask for it.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IsolateSelectElements(bool isEnabled);

        /// <summary>
        /// The number is passed to GetViewInformation of the active view group, and
        /// ApplySectionBoxFromMarker also uses it as the view index in its key-ins.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetActiveViewNumber();

        static void markerConvertToWorld(SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0)
            {
                return;
            }
        }

        static void markerConvertToLocal(SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0)
            {
                return;
            }
        }

        /// <summary>
        /// Returns false if any step throws, after logging; the exception is not rethrown. By then
        /// result may already hold a partly filled request, so callers should go by the return
        /// value. A failed screenshot does not fail the call: Snapshot just stays null. A 3D view
        /// records the camera; otherwise Sheet is set only for a sheet model with a matching index
        /// entry, and a 2D design model gets neither.
        /// </summary>
        public static bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out Switchback.ToIssue_Request result)
        {
            result = null;
            vim.SMarker.Snapshot snapshot = null;
            DgnModel activeDgnModel = Session.Instance.GetActiveDgnModel();

            try
            {
                ScreenCapture scr_capture = new ScreenCapture();
                // The capture is written to a bitmap file first, and both resized streams are read
                // back from that same path.
                string bmpPath = scr_capture.NativeBentleyCaptureWindow();
                // 1024 and 300 are the sizes passed for the full and the small image; the small
                // buffer is attached only when the full one exists.
                MemoryStream img = scr_capture.ImageResizeToStream(bmpPath, 1024);
                MemoryStream img_small = scr_capture.ImageResizeToStream(bmpPath, 300);
                if (img != null)
                {
                    snapshot = new vim.SMarker.Snapshot();
                    snapshot.filename = "snapshot.png";
                    snapshot.sub_markups_type = 0;
                    snapshot.buffer_original = img.ToArray();
                    if (img_small != null)
                    {
                        snapshot.buffer_small = img_small.ToArray();
                    }
                }

                // Each call gets a fresh random Guid, so two requests for the same view never
                // share an id. CreateVisualOperations returns null on failure, which leaves
                // VisualOperations null without failing the request.
                result = new Switchback.ToIssue_Request
                {
                    CadHostAppId = 18,
                    Guid = System.Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink,
                   
                };

                ViewGroupCollection vgr = activeDgnModel.GetDgnFile().GetViewGroups();
                // The view is picked by number from the active view group of the active model's
                // file, the same way OpMarkerView and ApplySectionBoxFromMarker pick it.
                int view_num = GetActiveViewNumber();
                ViewInformation view = vgr.GetActive().GetViewInformation(view_num);
                // A view treated as 3D takes the camera branch even when the model is a sheet, so
                // a request carries either a camera or a sheet, never both.
                if (view.TreatViewAs3D())
                {
                    ViewPoints.UpdateMarker(view, result);
                }
                else if (activeDgnModel.ModelType == DgnModelType.Sheet)
                {
                    DgnFile file = activeDgnModel.GetDgnFile();
                    string path = file.GetFileName();
                    string name = Path.GetFileNameWithoutExtension(path);
                    // The active sheet is found by name among the file's model index entries; only
                    // the first match is used.
                    foreach (ModelIndex model in file.GetModelIndexCollection())
                    {
                        if (model.ModelType == DgnModelType.Sheet && model.Name == activeDgnModel.ModelName)
                        {
                            // The guid is a hash of the sheet name joined with GetRelativePath, so
                            // it changes if either part changes; number is the model id turned
                            // into a file-name-safe string.
                            result.Sheet = new SMarker.Sheet
                            {
                                name = model.Name,
                                number = ralveto.Utils.GetValidFileName(model.Id.ToString()),
                                id = model.Id,
                                guid = Hash.Int(model.Name + BenlteySheets.GetRelativePath()).ToString(),
                                viewScale = 1f,
                                aspect = 0.8f
                            };
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SLog.Write("On TryCreateNewIssueRequest exception occurred: {0}", exc.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one visual operation whose selection condition holds every element selected in
        /// the default model. Each element id goes through the LIILS provider, with the link and
        /// the file name as context. The items are serialized once, and count, bytes and a 64-bit
        /// hash of those same bytes fill the storage slot. With nothing selected the slot has count
        /// 0 and still gets built. On any exception it logs and returns null.
        /// </summary>
        static List<SearchProto.VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            var liils_provider_factory = new LIILS.BENTLEY.ProviderFactory();
            var liilss = new List<SearchProto.SelectionStorageItemLIILS>();

            try
            {
                var app = Utilities.ComApp;
                ElementEnumerator selectedElements = app.ActiveDesignFile.DefaultModelReference.GetSelectedElements();
                string file_name = Path.GetFileNameWithoutExtension(Session.Instance.GetActiveDgnModel().GetDgnFile().GetFileName());
                var liils_context = new LIILS.BENTLEY.SwitchbackLinkData(switchbackLink, file_name);

                // Element ids are passed as decimal strings, in the order the enumerator yields
                // them.
                while (selectedElements.MoveNext())
                {
                    liilss.Add(liils_provider_factory.From(liils_context, selectedElements.Current.ID.ToString()).Get());
                }

                var storageItems = new SearchProto.SelectionStorageItemsLIILS { items = liilss };
                var proto_items_bytes = SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(storageItems);

                return new List<SearchProto.VisualOperation>
                {
                    new SearchProto.VisualOperation
                    {
                        selection = new SearchProto.SmartSelectionCondition {
                            items = new List<SearchProto.Condition> {
                                new SearchProto.Condition {
                                    selection_cond = new SearchProto.SelectionCondition {
                                        operaion = 0,
                                        storage_slot = new SearchProto.SelectionStorageSlot {
                                            storage_format = 2,
                                            count = liilss.Count,
                                            storage = proto_items_bytes,
                                            storage_hash = (long)Hash.Long(proto_items_bytes)
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }
            catch (Exception exc)
            {
                SLog.Write("On AddSelectionIntoMarker exception occurred: {0}", exc.ToString());
            }
            return null;

        }

        /// <summary>
        /// Failures are logged and swallowed, including a request with no Sheet, which throws
        /// inside the search. If no sheet matches, nothing is opened and the active model stays as
        /// it was.
        /// </summary>
        public static void OnIssue2DShow(Switchback.From2d_Request request)
        {
            try
            {
                var current_model = Session.Instance.GetActiveDgnModel();

                // Holds file names already searched, so an attachment cycle or a file attached
                // twice is searched only once.
                HashSet<string> seen_files = new HashSet<string>();
                SearchAndOpenSheetsInAttachment(current_model, request, seen_files);
            }
            catch (Exception ex)
            {
                SLog.Write("On OnIssue2DShow, exception occurred: {0}", ex.ToString());
            }


        }

        /// <summary>
        /// Checks this model's own file before its attachments, so a sheet in a parent wins over an
        /// identical one in a child. It returns true at the first match and stops the whole search
        /// there.
        /// </summary>
        static bool SearchAndOpenSheetsInAttachment(DgnModelRef model, Switchback.From2d_Request request, HashSet<string> files)
        {
            if (model == null) return false;

            // Attachments are loaded first so that GetDgnAttachments and GetDgnModel return child
            // models to recurse into.
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
            DgnAttachmentCollection attachments = model.GetDgnAttachments();

            DgnFile file = model.GetDgnFile();
            string path = file.GetFileName();
            files.Add(Path.GetFileName(file.GetFileName()));


            foreach (ModelIndex mi in file.GetModelIndexCollection())
            {
                // Both name and id must match; a sheet with the same name but another id is passed
                // over.
                if (mi.ModelType == DgnModelType.Sheet &&
                    request.Sheet.name == mi.Name &&
                    request.Sheet.id == mi.Id)
                {
                    var app = Utilities.ComApp;
                    // The file is opened again by full path through the COM API, read-only, and
                    // then the matching sheet model is activated.
                    DesignFile file2d = app.OpenDesignFile(path, true, MsdV7Action.AskUser);
                    file2d.Models[mi.Name].Activate();
                    return true;
                }
            }

            foreach (DgnAttachment child in attachments)
            {
                // Missing files are skipped, and HashSet.Add returning false skips any file seen
                // before, which also ends cycles.
                if (!child.IsMissingFile && files.Add(child.AttachFileName))
               {
                    if (SearchAndOpenSheetsInAttachment(child.GetDgnModel(), request, files))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// If a sheet is active, the first non-sheet model of the same file is opened and
        /// activated, so the camera lands on a design view. A file with only sheets keeps the
        /// sheet. Camera and section box are applied only when the request has a camera, but the
        /// selection is applied in every case.
        /// </summary>
        public static void OpMarkerView(Switchback.From3d_Request request)
        {
            DgnModel dgnModel = Session.Instance.GetActiveDgnModel();
            if (dgnModel.ModelType == DgnModelType.Sheet)
            {
                DgnFile file = dgnModel.GetDgnFile();
                string path = file.GetFileName();
                foreach (ModelIndex model in file.GetModelIndexCollection())
                {
                    if (model.ModelType != DgnModelType.Sheet)
                    {
                        var app = Utilities.ComApp;
                        DesignFile file2d = app.OpenDesignFile(path, true, MsdV7Action.AskUser);
                        file2d.Models[model.Name].Activate();

                        // Re-reads the active model after activation through COM, since the view
                        // lookup below uses this model's file.
                        dgnModel = Session.Instance.GetActiveDgnModel();
                        break;
                    }
                }
            }
            // Read after any model switch, so the number refers to the view that is active at that
            // time.
            var view_number = GetActiveViewNumber();
            
            if (dgnModel != null && request.CommonArgs.Camera != null)
            {
                ViewGroupCollection vgr = dgnModel.GetDgnFile().GetViewGroups();
                ViewInformation view = vgr.GetActive().GetViewInformation(view_number);
                // The height returned by SetCameraPositio becomes the scale for the section box
                // solids.
                double max_low_height = ViewPoints.SetCameraPositio(request.CommonArgs.Camera, view);

                ApplySectionBoxFromMarker(request.CommonArgs.SectionCuts, max_low_height);
            }
            ApplySelection(request);
        }

        /// <summary>
        /// Selects each requested element whose AuthoringToolId parses as a 64-bit id and is found,
        /// graphical, in the active model or any attachment. Ids that fail to parse or are not
        /// found are skipped silently. Isolation turns on for the IsolateSelected flag or the
        /// Isolate and SelectAndHighlightUnrelated operations, and off in every other case,
        /// including an empty list. Exceptions are logged.
        /// </summary>
        static void ApplySelection(Switchback.From3d_Request request)
        {
            try
            {
                mdlSelect_freeAll();

                if (request.Selected.Count > 0)
                {
                    foreach (var element in request.Selected)
                    {
                        long eId;
                        if (long.TryParse(element.AuthoringToolId, out eId))
                        {
                            var app = Utilities.ComApp;
                            // Each lookup gets a fresh seen set, so every id searches the full
                            // attachment tree.
                            var eem = FindReferenceModel2(eId, app.ActiveModelReference, new HashSet<string>());
                            if (eem != null && eem.IsGraphical)
                                app.ActiveDesignFile.DefaultModelReference.SelectElement(eem, false);
                        }
                    }
                    if (request.IsolateSelected || request.VisualOperation == Switchback.VisualOperation.Isolate || request.VisualOperation == Switchback.VisualOperation.SelectAndHighlightUnrelated)
                        IsolateSelectElements(true);
                    else
                        IsolateSelectElements(false);
                }
                else
                {
                    IsolateSelectElements(false);
                }
            }
            catch (Exception ex)
            {
                SLog.Write("On ApplySelection, exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Looks the id up in the given model reference and, if it is absent there, depth first
        /// through the attachments. It returns the first element found, or null. Any exception from
        /// GetElementByID64 counts as not found. Attachment names already visited are skipped.
        /// </summary>
        static Bentley.Interop.MicroStationDGN.Element FindReferenceModel2(long id, Bentley.Interop.MicroStationDGN.ModelReference model, HashSet<string> seen_models)
        {
            var com_application = Utilities.ComApp;
            Bentley.Interop.MicroStationDGN.Element result = null;

            try
            {
                result = model.GetElementByID64(id);
            }
            catch (Exception) { }
            if (result == null)
            {
                foreach (Bentley.Interop.MicroStationDGN.Attachment child in model.Attachments)
                {
                    // Every attachment reached is made locatable, whether or not it is then
                    // searched, and stays so afterwards.
                    child.ElementsLocatable = true;
                        if (seen_models.Add(child.AttachName))
                    {
                        result = FindReferenceModel2(id, (Bentley.Interop.MicroStationDGN.ModelReference)child, seen_models);
                        if (result != null)
                            break;
                    }
                    if (result != null)
                        break;
                }
            }
            else
            {
                var val = result.IsLocked;
            }

            return result;
        }

        /// <summary>
        /// Runs the same depth-first search with the DgnPlatform API. A null model means the active
        /// model, attachments are loaded before each lookup, and attachment file names already seen
        /// are skipped.
        /// </summary>
        static Element FindReferenceModel(ElementId id, DgnModel model, HashSet<string> seen_models, DisplayPath path)
        {
            Element result = null;
            model = model == null ? Session.Instance.GetActiveDgnModel() : model;
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));

            result = model.FindElementById(id);

            if (result == null)
            {
                foreach (DgnAttachment child in model.GetDgnAttachments())
                {
                    if (seen_models.Add(child.AttachFileName))
                    {
                        Element parent = model.FindElementById(child.GetElementId());
                        result = FindReferenceModel(id, child.GetDgnModel(), seen_models, path);
                        if (result != null) break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the clip of the active view. It deletes any clip element already found for the
        /// view and every element of the first root model on the level that Solids reports. It then
        /// builds a bounding solid from the section planes and scale and clips the view to it. A
        /// failure while deleting the old clip is logged, and the rebuild goes on.
        /// </summary>
        static unsafe void ApplySectionBoxFromMarker(List<SPlane5> section, double scale)
        {
            int view_number = GetActiveViewNumber();
            var vgr = Session.Instance.GetActiveDgnFile().GetViewGroups();
            var view = vgr.GetActive().GetViewInformation(view_number);

            try
            {
                var existing_clip_element = ViewPoints.TryToFindClipElement(view);
                if (existing_clip_element != null)
                    existing_clip_element.DeleteFromModel();
            }
            catch (Exception ex) 
            {
                amazon.lib.Log.Write("Exception occured during deleting Clip Element: {0}", ex.ToString() );
            }

            // Solids is built before the cleanup because the level whose elements are deleted
            // comes from it.
            var solids = new Solids(section, scale);

            Level evvirel_level = solids.evvirel_level;
            if(evvirel_level != null)
            {
                IEnumerable<Element> els = vgr.GetActive().GetFirstRootModel().GetElements();
                IEnumerable<Element> clip_els = els.Where(elem => elem.LevelId == evvirel_level.ID);
                foreach (Element element in clip_els)
                { 
                    if (element.LevelId == evvirel_level.ID)
                        element.DeleteFromModel();                
                }

            }
            var element_id = solids.CreateBoundingBox(view_number);

            // A returned id of 0 means no solid was created, so the view gets no new clip and none
            // of the key-ins run.
            if (element_id != 0)
            {
                ApplyClipElement((IntPtr)view.GetNativeP(), true, element_id);

                // The key-ins switch off back clipping and enable display of the backward, forward
                // and cut parts of the clip volume, all for the same view number.
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETATTRIBUTE {0} ClipBack False",
                      view_number.ToString()));
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} BACKWARD Display ENABLED",
                     view_number.ToString()));
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} FORWARD Display ENABLED",
                     view_number.ToString()));
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} CUT Display ENABLED",
                     view_number.ToString()));
            }
        }

    }
}
