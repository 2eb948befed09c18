/*
 * Resolves an element identifier for a Navisworks model item according to the kind of source file
 * its model came from, and writes status, assignee and comments back to clash results.
 * TryFindAT_ID picks one of several property lookups by SceneType. Most of those lookups read a
 * named property from the item and, when allowed, climb through its parents until one is found.
 * The GetModelType overloads produce that SceneType from a file extension or from the model's
 * creator string. UpdateClashes walks marker data keyed by clash GUID strings, resolves each GUID
 * in the main document's clash data and applies its edits while a progress window runs.
 */
namespace Evvirel
{
    using Autodesk.Navisworks.Api;
    using Autodesk.Navisworks.Api.Clash;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Forms;
    using vim;
    using DorviLin;
    using ClashTest = Autodesk.Navisworks.Api.Clash.ClashTest;

    class ClashUtils
    {
        /// <summary>
        /// Returns the identifier from the lookup chosen for the scene type, or null or empty when
        /// none is found. For AVEVA models the display name is the identifier, and an item with an
        /// empty name defers to its parent recursively. The fixed-property fallbacks through
        /// GetRevitElementID ignore searchParent and always walk up to three ancestors.
        /// </summary>
        public static string TryFindAT_ID(SceneType st, ModelItem mi, bool searchParent = true)
        {
            string id = null;

            // find out scene type
            if (st == SceneType.AUTOCAD)
                id = GetAutoCADElementID(mi, searchParent);
            else if (st == SceneType.DWF)
                id = GetRevitElementID_in_DWF(mi, searchParent);
            else if (st == SceneType.IFC)
            {
                // IFC items try IFC GUID-style properties first; only a null result, not an empty
                // string, falls back to the Revit id lookup.
                id = GetRevitElementID_in_IFC(mi, searchParent);
                if(id == null)
                {
                    id = GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                }
            }
            else if (st == SceneType.NWC || st == SceneType.DGN)
                id = GetRevitElementID_in_NWC(mi, searchParent);
            else if (st == SceneType.MDL_DGN)
                id = GetRevitElementID(mi, "LcDgnElementId", "LcOaNat64AttributeValue");
            else if (st == SceneType.AVEVA)
                 id = string.IsNullOrEmpty(mi.DisplayName) && mi.Parent != null? TryFindAT_ID(st, mi.Parent, true) : mi.DisplayName;
            else
            {
                // this is normal Revit..
                id = GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                // Each later source is tried only when the previous one gave null or empty: first
                // the LcRevitId value, then the element id in the Revit element category, then the
                // node GUID lookup.
                if (string.IsNullOrEmpty(id))
                    id = GetRevitElementID(mi, "LcRevitData_Element", "LcRevitPropertyElementId");
                if (string.IsNullOrEmpty(id))
                    id = GetRevitElementID_in_NWC(mi, searchParent);
            }
            // Items of class LcRevitCollection are not logged when no id is found; every other
            // miss writes a warning with the name, class and scene type.
            if (string.IsNullOrEmpty(id) && mi.ClassName != "LcRevitCollection")
                DorviLin.SLog.Write($"Warning: Id for modelItem not found, name: {mi.DisplayName}, class.name: {mi.ClassName}, scene type:{st.ToString()}");
            return id;
        }


        /// <summary>
        /// Checks three properties on each item in this order: Element/IfcGUID by display name,
        /// IFC/GLOBALID by display name, then a Revit element parameter by internal name. With
        /// searchParent it repeats this on each ancestor until one matches or the root has been
        /// passed.
        /// </summary>
        static string GetRevitElementID_in_IFC(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty revId = null;
            do
            {
                revId = modelItem.PropertyCategories.FindPropertyByDisplayName("Element", "IfcGUID");
                if (revId == null)
                {
                    revId = modelItem.PropertyCategories.FindPropertyByDisplayName("IFC", "GLOBALID");
                }
                if (revId == null)
                {
                    revId = modelItem.PropertyCategories.FindPropertyByName("LcRevitData_Element", "lcldrevit_parameter_-1019000");
                }

                // Stops at the first hit, or after the first item when parents are not searched;
                // otherwise it moves up, and the loop ends once Parent is null.
                if (revId != null || !searchParent)
                {
                    break;
                }
                else
                {
                    modelItem = modelItem.Parent;
                }
            }
            while (modelItem != null);

            if (revId != null)
            {
                return revId.Value.ToDisplayString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the item's LcOaNodeGuid as display text, else asks the parent. The recursive
        /// call uses the default searchParent of true, so once climbing starts it continues to the
        /// root.
        /// </summary>
        static string GetRevitElementID_in_NWC(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty revId = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
            if (revId != null)
                return revId.Value.ToDisplayString();
            if(searchParent && modelItem.Parent != null)
            {
                return GetRevitElementID_in_NWC(modelItem.Parent);
            }
            return null;
        }


        static string GetRevitElementID_in_DWF(ModelItem modelItem, bool searchParent = true)
        { 
            DataProperty revId = null;
            do
            {
                // Reads the same node GUID property as the NWC lookup, but in a loop instead of
                // recursion.
                revId = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
                if(!searchParent)
                {
                    break;
                }
                else
                {
                    // The item reference moves up even after a match; the loop condition then ends
                    // the loop and the saved property is used.
                    modelItem = modelItem.Parent;
                    if(modelItem == null)
                    {
                        break;
                    }
                }
            }
            while(revId == null);
            if(revId != null)
                return revId.Value.ToDisplayString();

            return null;
        }

        /// <summary>
        /// Looks for the property sName/sPropery on the item and its ancestors, then formats the
        /// value. Each pass reads one item and steps to its parent, and counter reaches 4 after the
        /// item and three ancestors, so at most four items are read.
        /// </summary>
        public static string GetRevitElementID(ModelItem modelItem, string sName, string sPropery)
        {
            int counter = 0;
            DataProperty revId = null;
            do
            {
                revId = modelItem.PropertyCategories.FindPropertyByName(sName, sPropery);
                // After this step modelItem is the parent of the item just read, so after the loop
                // it refers to the parent of the matching item, not the match itself.
                modelItem = modelItem.Parent;
                if (modelItem == null)
                {
                    break;
                }
                counter++;
            }
            while(revId == null && counter < 4);
            

            // A match is returned only when the matching item has a parent, because modelItem is
            // that parent here.
            if (revId != null && modelItem != null)
            {
                // For LcRevitId, when the matching item's parent is an insert, the parent's own
                // value of the same property takes precedence.
                if(sName == "LcRevitId" && modelItem.IsInsert)
                {
                    DataProperty revElmMdlId = modelItem.PropertyCategories.FindPropertyByName(sName, sPropery);
                    if(revElmMdlId != null)
                    {
                        return revElmMdlId.Value.ToDisplayString();
                    }
                }

                // Display-string values are returned as they are and Int32 values become decimal
                // text; any other value type gives null.
                if (revId.Value.IsDisplayString)
                    return revId.Value.ToDisplayString();
                return revId.Value.IsInt32? revId.Value.ToInt32().ToString() : null;
            }
            return null;
        }

        /// <summary>
        /// For each item, the first choice is the LcOaNat64AttributeValue of the
        /// LcOpDwgEntityAttrib category, which is returned at once. The second choice is the node
        /// GUID. If neither is found, the lookup moves to the parent when searchParent allows it.
        /// </summary>
        static string GetAutoCADElementID(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty revId = null;
            do
            {
                revId = modelItem.PropertyCategories.FindPropertyByName("LcOpDwgEntityAttrib", "LcOaNat64AttributeValue");
                if (revId != null)
                    return revId.Value.ToDisplayString();

                revId = modelItem.PropertyCategories.FindPropertyByName( PropertyCategoryNames.Item, "LcOaNodeGuid");
                if (revId != null)
                {
                    string id = revId.Value.ToDisplayString();

                    revId = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseUserName");
                    if (revId != null)
                    {
                        // The GUID text and the LcOaSceneBaseUserName value are joined with no
                        // separator; without that name the GUID alone is returned.
                        return id += $"{ revId.Value.ToDisplayString()}";
                    }
                    return id;
                }

                if (!searchParent)
                {
                    break;
                }
                else
                {
                    modelItem = modelItem.Parent;
                }
            }
            while (modelItem != null);

            return null;
        }

        /// <summary>
        /// A null item yields Unknown; otherwise the item's model decides.
        /// </summary>
        public static SceneType GetModelType(ModelItem mi)
        {
            if (mi == null)
            {
                return SceneType.Unknown;
            }

            Model model = mi.Model;

            return GetModelType(model);
        }

        /// <summary>
        /// Lowercases the Creator string and returns the type of the first substring found, so test
        /// order matters: a creator containing both "revit" and "ifc" is REVIT. Two separate tests
        /// map to DGN, and no match yields Unknown.
        /// </summary>
        public static SceneType GetModelType(Model model)
        {
            string sCreator = model.Creator.ToLower();
            if (sCreator.Contains("lcodpody")) // DGNv7 file
                return SceneType.DGN;
            if (sCreator.Contains("revit"))
                return SceneType.REVIT;
            if (sCreator.Contains("dwg") || sCreator.Contains("dbx"))
                return SceneType.AUTOCAD;
            if (sCreator.Contains("dwf"))
                return SceneType.DWF;
            if (sCreator.Contains("ifc"))
                return SceneType.IFC;
            if (sCreator.Contains("nwcreate"))
                return SceneType.NWC;
            if (sCreator.Contains("lclddgn"))
                return SceneType.DGN;
            if (sCreator.Contains("lcldstep"))
                return SceneType.STEP;
            if (sCreator.Contains("lcldrhino"))
                return SceneType.RHINO;
            if (sCreator.Contains("lcldinvsrv"))
                return SceneType.Inventor;
            if (sCreator.Contains("lcldrvm"))
                return SceneType.AVEVA;
            if (sCreator.Contains("nwexportustn"))
                return SceneType.MDL_DGN;

            return SceneType.Unknown;
        }


        /// <summary>
        /// A case-insensitive file extension wins first; .ifc, .nwc and other unlisted extensions
        /// fall through. Next, the first item from mi upward whose Model is set is classified by
        /// its creator, with Unknown replaced by default_ST.
        /// </summary>
        public static SceneType GetModelType(ModelItem mi, string filename, SceneType current_ST, bool use_hierarchy_check, SceneType default_ST = SceneType.REVIT)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                string lowered = filename.ToLower();
                if (lowered.EndsWith(".rvt"))
                    return SceneType.REVIT;
                else if (lowered.EndsWith(".dwg"))
                    return SceneType.AUTOCAD;
                else if (lowered.EndsWith(".dwf"))
                    return SceneType.DWF;
                else if (lowered.EndsWith(".dgn"))
                    return SceneType.DGN; // DGNv7
                else if (lowered.EndsWith(".step"))
                    return SceneType.STEP;
                else if (lowered.EndsWith(".rvm"))
                    return SceneType.AVEVA;
            }

            // mi must be non-null here. With use_hierarchy_check false, an item without a Model
            // returns current_ST instead of its parents being checked.
            do
            {
                if (mi.Model != null)
                {
                    SceneType st = ClashUtils.GetModelType(mi);
                    return (st == SceneType.Unknown) ? default_ST : st;
                }

                if (!use_hierarchy_check)
                {
                    return current_ST;
                }

                mi = mi.Parent;
            }
            while (mi != null);


            // Reached only when no item in the chain carries a Model.
            return default_ST;
        }


        // Clashes manipulations

        static SavedItem FindClashByGuid(string sguid)
        {
            // Returns null when the main document's clash part is not a DocumentClash or the
            // string does not parse as a GUID; otherwise it returns whatever ResolveGuid finds.
            System.Guid guid;
            DocumentClash docCls = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (docCls != null && Guid.TryParse(sguid, out guid))
            {
                return docCls.TestsData.ResolveGuid(guid);
            }
            return null;
        }

        /// <summary>
        /// Applies the status only to ClashResult and ClashResultGroup items; each branch casts so
        /// the edit call gets the concrete type, and any other SavedItem is left unchanged.
        /// </summary>
        static void ChangeStatus(SavedItem si, ClashResultStatus status)
        {
            DocumentClash docCls = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (docCls != null)
            {
                if (si is ClashResult)
                {
                    ClashResult clash_result = si as ClashResult;
                    docCls.TestsData.TestsEditResultStatus(clash_result, status);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup clash_result = si as ClashResultGroup;
                    docCls.TestsData.TestsEditResultStatus(clash_result, status);
                }
            }
        }

        /// <summary>
        /// Uses the same type dispatch as ChangeStatus, applied to the assignee text.
        /// </summary>
        static void ChangeAssignedTo(SavedItem si, string assignedTo)
        {
            DocumentClash docCls = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (docCls != null)
            {
                if (si is ClashResult)
                {
                    ClashResult clash_result = si as ClashResult;
                    docCls.TestsData.TestsEditResultAssignedTo(clash_result, assignedTo);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup clash_result = si as ClashResultGroup;
                    docCls.TestsData.TestsEditResultAssignedTo(clash_result, assignedTo);
                }
            }
        }
        /// <summary>
        /// Builds a box around the clash center whose X and Y half-extents are multiplied by
        /// clash_box_scale. The Z half-height is either half the gap between the grid levels around
        /// the center or the clash's own half-height times the scale. Example: X from 0 to 4 with
        /// scale 1.5 gives center 2 and deltaX 2, so X runs from -1 to 5.
        /// </summary>
        public static BoundingBox3D MakeBoundingBigger(ClashResult clash, bool box_height_as_level, float clash_box_scale)
        {
            BoundingBox3D bbox = clash.BoundingBox;

            Point3D center = bbox.Center;
            double z_max = bbox.Max.Z;
            double z_min = bbox.Min.Z;
            double deltaX = (bbox.Max.X - bbox.Min.X) * 0.5;
            double deltaY = (bbox.Max.Y - bbox.Min.Y) * 0.5;
            double deltaZ = (bbox.Max.Z - bbox.Min.Z) * 0.5;

            double lp = 0;
            double up = 0;

            // Searches each grid system for consecutive levels with current <= center.Z < next,
            // which matches only where the next level is higher. The break leaves only the inner
            // loop, so a match in a later system replaces an earlier one, and with no match lp and
            // up stay 0.
            foreach (GridSystem sys in Autodesk.Navisworks.Api.Application.MainDocument.Grids.Systems)
            {
                for (int i = 0; i < sys.Levels.Count - 1; i++)
                {
                    GridLevel current_level = sys.Levels[i];
                    GridLevel next_level = sys.Levels[i + 1];

                    if (center.Z >= current_level.Elevation && center.Z < next_level.Elevation)
                    {
                        lp = current_level.Elevation;
                        up = next_level.Elevation;
                        break;
                    }
                }
            }

            // Example: levels at 0 and 3000 with center.Z 1000 give delta_levels 1500 and a Z
            // range from -500 to 2500, centered on the clash rather than aligned to the levels. A
            // zero or negative gap uses the scaled clash height instead.
            double delta_levels = (up - lp) * 0.5;
            if (box_height_as_level && delta_levels > 0)
            {
                // z_min receives the upper value and z_max the lower one; the box constructor
                // below takes them back in that swapped order.
                z_min = bbox.Center.Z + delta_levels;
                z_max = bbox.Center.Z - delta_levels;
            }
            else
            {
                z_min = bbox.Center.Z + deltaZ * clash_box_scale;
                z_max = bbox.Center.Z - deltaZ * clash_box_scale;
            }

            Point3D min = new Point3D(center.X + deltaX * clash_box_scale, center.Y + deltaY * clash_box_scale, z_min);
            // The first corner holds the minus offsets and z_max, the second the plus offsets and
            // z_min, so with a non-negative scale the lower corner is passed first.
            bbox = new BoundingBox3D(new Point3D(center.X - deltaX * clash_box_scale, center.Y - deltaY * clash_box_scale, z_max), min);

            return bbox;
        }

        /// <summary>
        /// Runs each test whose Guid is in hash, in the document's test order, and returns true
        /// after the loop. Any exception, including one from a null hash, is logged and gives
        /// false, and tests after the failing one are not run.
        /// </summary>
        public static bool RunTests(HashSet<Guid> hash)
        {
            bool bresult = false;
            try
            {
                DocumentClash docCls = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();

                foreach (ClashTest ct in docCls.TestsData.Tests)
                {
                    if (hash.Contains(ct.Guid))
                    {
                        docCls.TestsData.TestsRunTest(ct);

                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SLog.Write("Exception during RunTests {0}", e.ToString());
            }
            return bresult;
        }
    
        static void AddComment(SavedItem si, List<SMarker.Comment> comments)
        {
            DocumentClash docCls = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (docCls != null)
            {
                List<Autodesk.Navisworks.Api.Comment> comms = new List<Autodesk.Navisworks.Api.Comment>();
                foreach (SMarker.Comment comment in comments)
                {
                    // Each marker comment becomes a Navisworks comment with status New; the author
                    // is passed only when it is non-empty.
                    Autodesk.Navisworks.Api.Comment nav_comment = string.IsNullOrEmpty(comment.author) ? new Autodesk.Navisworks.Api.Comment(comment.text, Autodesk.Navisworks.Api.CommentStatus.New) : new Autodesk.Navisworks.Api.Comment(comment.text, Autodesk.Navisworks.Api.CommentStatus.New, comment.author);
                    comms.Add(nav_comment);
                }

                // The collection starts as a copy of the result's existing comments, and the new
                // ones are appended, so the edit keeps earlier comments. Calling twice with the
                // same list adds the same texts twice.
                CommentCollection cc = new CommentCollection();

                if (si is ClashResult)
                {
                    ClashResult clash_result = si as ClashResult;
                    cc.CopyFrom(clash_result.Comments);
                    cc.AddRange(comms);
                    docCls.TestsData.TestsEditResultComments(clash_result, cc);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup clash_result = si as ClashResultGroup;
                    cc.CopyFrom(clash_result.Comments);
                    cc.AddRange(comms);
                    docCls.TestsData.TestsEditResultComments(clash_result, cc);
                }
            }
        }

        /// <summary>
        /// Maps the COM status enum to the API enum; any value outside the five listed cases
        /// becomes Active.
        /// </summary>
        static Autodesk.Navisworks.Api.Clash.ClashResultStatus toClashResultStatus(Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus st)
        {
            switch (st)
            {
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_ACTIVE:
                    return ClashResultStatus.Active;

                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_APPROVED:
                    return ClashResultStatus.Approved;

                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_NEW:
                    return ClashResultStatus.New;

                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_RESOLVED:
                    return ClashResultStatus.Resolved;

                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_REVIEWED:
                    return ClashResultStatus.Reviewed;
            }
            return ClashResultStatus.Active;
        }

        /// <summary>
        /// Each edit is optional: a negative status, an empty assignee or a null or empty comment
        /// list skips that edit, and an unknown GUID skips all of them. A non-negative status is
        /// cast to the COM enum, so a value without a case still ends up Active.
        /// </summary>
        static void SetUpClashAttributes(string sguid, int status, string assignedTo, List<SMarker.Comment> comments)
        {
            SavedItem si = FindClashByGuid(sguid);

            if (si != null)
            {
                if (status >= 0)
                    ChangeStatus(si, toClashResultStatus((Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus)status));
                if (!string.IsNullOrEmpty(assignedTo))
                    ChangeAssignedTo(si, assignedTo);
                if (comments != null && comments.Count > 0)
                    AddComment(si, comments);
            }

        }

        /// <summary>
        /// Applies each marker's status, assignee and comments to the clash named by its key and
        /// advances the progress window one step per entry. Abort is checked after each entry, so
        /// the current entry always completes, and an aborted run still reports true. An exception
        /// stops the loop, is logged and reports false; the window is closed in both cases.
        /// </summary>
        public static void UpdateClashes(Dictionary<string, SMarker> setGuidClashes, Action<bool> opEnded)
        {
            ProgressBarClashes pb = new ProgressBarClashes();

            try
            {
                pb.Text = "Updating...";
                pb.progressBarEx.Value = 0;
                pb.bAbort = false;

                // Maximum equals the entry count, so the bar fills when every entry has been
                // stepped.
                pb.progressBarEx.Maximum = setGuidClashes.Count;
                pb.progressBarEx.Value = 0;

                // The window is owned by the control wrapping the host process's main window
                // handle.
                pb.Show(Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle));

                foreach (KeyValuePair<string, SMarker> kvp in setGuidClashes)
                {
                    SetUpClashAttributes(kvp.Key, kvp.Value.clash.navisworks_status, kvp.Value.clash.assigned, kvp.Value.comments);
                    pb.PerformStep($"Updating clashes...");

                    if (pb.bAbort)
                        break;
                }

                opEnded(true);
            }
            catch (Exception e)
            {
                SLog.Write("Setup Clash attributes failed: {0}, stack: {1}", e.Message, e.StackTrace);
                opEnded(false);
            }

            pb.Close();
        }

    }
}
