/*
 * Turns the document's saved selection sets into a tree for a clash dialog, then builds, runs and
 * groups clash tests, and recolours model items to show clashes. DoShowDialog drives the flow:
 * PrepareDataForUI walks the saved sets through RecurseSearchSet, the dialog returns pairs of
 * chosen nodes, and RunTest makes one test per pair of a key with each of its values. After each
 * run, GroupingResults moves New results into a folder. ClashView keeps the items it last
 * highlighted in static fields, so AppointGreyColor, Apply_CT_MaterialAttribute and
 * RecoverGreyColor share state across calls.
 */
using System;
using System.Windows;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Collections;
using System.Windows.Interop;
using System.Collections.Generic;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

using Evvirel;
using FormsTreeNode = System.Windows.Forms.TreeNode;
using xml_dt = System.Xml.XmlDocument;

namespace Evvirel {
    /// <summary>
    /// One node of the search-set tree shown in the dialog: m_UI_Collections holds nested folders
    /// and m_items holds the sets directly inside this folder.
    /// </summary>
    public class ClashUISearchSet {
        public String m_CurrentCollectionName = null;
        public Guid guid;
        public List<ClashUISearchSet> m_UI_Collections = new List<ClashUISearchSet>();
        public List<SelectionSet> m_items = new List<SelectionSet>();

        public ClashUISearchSet(string collectionName, Guid guid) {
            this.guid = guid;
            m_CurrentCollectionName = collectionName;
        }
    };

    public static class ClashSearchSetParser {
        /// <summary>
        /// Each group becomes a child node named after the group and is then walked in turn, so the
        /// folder depth is kept; any other item is cast to SelectionSet and added to the parent's
        /// m_items, which throws InvalidCastException if it is some other kind of saved item.
        /// </summary>
        static void RecurseSearchSet(SavedItem searchItem, ClashUISearchSet clashSets){
            if (searchItem.IsGroup){
                ClashUISearchSet current_set = new ClashUISearchSet(searchItem.DisplayName, searchItem.Guid);
                clashSets.m_UI_Collections.Add(current_set);
                
                foreach (SavedItem item in ((GroupItem)searchItem).Children) {
                    RecurseSearchSet(item, current_set);
                }
            }
            else
            {
                SelectionSet SS = (SelectionSet)searchItem;
                clashSets.m_items.Add(SS);
            }
        }

        /// <summary>
        /// Only the first test with a matching display name is removed, so the caller's next add
        /// replaces it rather than leaving a duplicate name.
        /// </summary>
        public static void RemoveIfExist(DocumentClashTests oDCT, String name_test) {
          ClashTest test_exist = null;
          foreach (ClashTest test in oDCT.Tests) {
            if(test.DisplayName == name_test){
              test_exist = test;
              break;
            }
          }
          
          if (test_exist != null) {
            oDCT.TestsRemove(test_exist);
          }
        }

        /// <summary>
        /// A disposed test, or one with no results, is left alone so that no empty folder is made.
        /// </summary>
        public static void GroupingResults(DocumentClashTests oDCT, ClashTest test) {
            if (test.IsDisposed || test.Children.Count == 0) {
                return;
            }

            ClashResultGroup group = new ClashResultGroup();
            group.DisplayName = test.DisplayName;
            // The new group is inserted as a copy at index 0 of the test, so the folder object
            // must be read back from Children[0] rather than using the local group.
            oDCT.TestsInsertCopy(test, 0, group);
            var folder = (ClashResultGroup)test.Children[0];

            // The loop runs from the end so that moving item i never shifts the items still to
            // visit. Each move puts the result at index 0 of the folder, so walking backwards
            // keeps the original order: with results r1, r2, r3, r3 goes in first, then r2 ahead
            // of it, then r1. Index 0 is the folder itself, which is not a ClashResult and is
            // skipped.
            for (var i = test.Children.Count - 1; i >= 0; i--) {
                ClashResult result = test.Children[i] as ClashResult;
                if (null != result && result.Status == ClashResultStatus.New) {
                    oDCT.TestsMove(test, i, folder, 0);
                }
            }
        }

        public static void RunTest(List<KeyValuePair<Node, List<Node>>> selectedTrees)
        {
            DocumentClash oDC = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.ActiveDocument);
            if (oDC == null)
            {
                return;
            }
            DocumentClashTests oDCT = oDC.TestsData;
            if (oDCT == null)
            {
                return;
            }

            // Each key is tested against every node in its list, and both must carry a search; a
            // node without one is skipped.
            foreach (var pair in selectedTrees)
            {
                if (pair.Key.Set.HasSearch && pair.Key.Set.Search != null)
                {

                    // The key's search is run once and reused for every partner in its list.
                    var firstList = pair.Key.Set.Search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);

                    foreach (var secondGroup in pair.Value)
                    {
                        if (secondGroup.Set.HasSearch && secondGroup.Set.Search != null)
                        {
                            ModelItemCollection secondList = secondGroup.Set.Search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);

                            ClashTest CT = new ClashTest();
                            // The test name is "<key set> vs <partner set>", for example "Walls vs
                            // Ducts", and it is also what RemoveIfExist matches on.
                            string name_collecton = String.Format("{0} vs {1}", pair.Key.Set.DisplayName, secondGroup.Set.DisplayName);
                            CT.DisplayName = name_collecton;
                            // A test is only made when both searches find at least one item;
                            // otherwise nothing is added and any older test with that name is
                            // kept.
                            if (firstList.Count != 0 && secondList.Count != 0)
                            {
                                CT.SelectionA.Selection.CopyFrom(firstList);
                                CT.SelectionB.Selection.CopyFrom(secondList);

                                ClashSearchSetParser.RemoveIfExist(oDCT, name_collecton);
                                oDCT.TestsAddCopy(CT);

                                // TestsAddCopy stores a copy, so the test that was just added is
                                // taken as the last entry of Tests, not as CT.
                                ClashTest added_test = (ClashTest)oDCT.Tests.Last();
                                oDCT.TestsRunTest(added_test);
                                // The last test is read again after the run so that grouping works
                                // on the instance now held by the document. GroupingResults checks
                                // IsDisposed for this reason.
                                added_test = (ClashTest)oDCT.Tests.Last();
                                ClashSearchSetParser.GroupingResults(oDCT, added_test);
                            }
                        }
                    }
                }
            }
        }

        public static void DoShowDialog() {
            try
            {
                var dt = PrepareDataForUI();
                ClashExportWindow clashExportWindow = new ClashExportWindow(dt, NavisToEvvirel.InternalInstance.selectedClashNodes);
                WindowInteropHelper helper = new WindowInteropHelper(clashExportWindow);
                // Making the host application's main window the owner keeps the modal dialog tied
                // to that window.
                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                if (clashExportWindow.ShowDialog() == true)
                {
                    // The chosen trees are saved before the tests run, so the next dialog opens
                    // with the same selection even if the run throws.
                    NavisToEvvirel.InternalInstance.selectedClashNodes = serNavisSelections.GetSelections(clashExportWindow.SelectedTrees);
                    ClashSearchSetParser.RunTest(clashExportWindow.SelectedTrees);
                }
            }
            catch (Exception exc) {
                // Any failure in building the data, in the dialog or in running the tests ends up
                // here as a message box, and no further steps are taken.
                System.Windows.Forms.MessageBox.Show(" IT Exception: " + exc.Message);
            }
        }

        public static ClashUISearchSet PrepareDataForUI() {
            // The root is a synthetic node with a fresh Guid; only its children stand for real
            // saved items.
            ClashUISearchSet clashSets = new ClashUISearchSet("Search set", Guid.NewGuid());           

            foreach (var search in Autodesk.Navisworks.Api.Application.ActiveDocument.SelectionSets.RootItem.Children ) {
                RecurseSearchSet(search, clashSets);
            }
            return clashSets;
        }

    };

    public static class ClashII
    {
        static void RecurseTestChildren(GroupItem group)
        {
            foreach (var child in group.Children)
            {
                GroupItem newGroup = child as GroupItem;
                //If the child is not a ClashResult, it must be something like a Folder.
                //We can call this method recursively to handle the situation
                //correctly (regardless of how deep the folder structure may be.
                if (null != newGroup)
                {
                    RecurseTestChildren(newGroup);
                }
            }
        }


        public static void GetClashes()
        {
            Document oDoc = Autodesk.Navisworks.Api.Application.MainDocument;
            DocumentClash oDC = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(oDoc);
            DocumentClashTests oDCT = oDC.TestsData;
            foreach (SavedItem test in oDCT.Tests)
            {
                RecurseTestChildren((ClashTest) test);
            }
        }
    }

    public static class ClashView
    {
        /// <summary>
        /// Not read or written by the code shown here.
        /// </summary>
        static public Dictionary<int, Array> m_arrayOfMaterials;
        static public Dictionary<int, List<Autodesk.Navisworks.Api.Interop.ComApi.InwOaPath>> m_array_pathes = null;
        /// <summary>
        /// Items whose permanent colour differs from their original colour, grouped by that
        /// permanent colour. It is filled by GetOverridesRecursively and must be created by
        /// CreateBackUpOfMaterials first.
        /// </summary>
        static public Dictionary<Autodesk.Navisworks.Api.Color, List<Autodesk.Navisworks.Api.ModelItem>> m_recover_colors = null;
        /// <summary>
        /// Items last shown in red by Apply_CT_MaterialAttribute; m_selection2 holds the ones shown
        /// in green.
        /// </summary>
        static private List<Autodesk.Navisworks.Api.ModelItem> m_selection1 = null;
        static  private List<Autodesk.Navisworks.Api.ModelItem> m_selection2 = null;

        /// <summary>
        /// Descends only into items without geometry; an item with geometry ends its branch,
        /// whether or not it is recorded.
        /// </summary>
        static private void GetOverridesRecursively(ModelItemEnumerableCollection collection) 
        {
            foreach (ModelItem item in collection)
            {
                if (item.HasGeometry)
                {
                    ModelGeometry geo = item.Geometry;
                    if (geo.OriginalColor != geo.PermanentColor)
                    {
                        List<Autodesk.Navisworks.Api.ModelItem> temp_data = null;
                        if (m_recover_colors.TryGetValue(geo.PermanentColor, out temp_data))
                        {
                            temp_data.Add(item);
                        } else {
                            temp_data = new List<ModelItem>();
                            temp_data.Add(item);
                            m_recover_colors.Add(geo.PermanentColor, temp_data);
                        }
                    }
                }else if(item.Children!=null){
                    GetOverridesRecursively(item.Children);
                }
            }
        }

        /// <summary>
        /// Resets the highlight lists and the colour map to empty; the progress bar argument is not
        /// used.
        /// </summary>
        static public void CreateBackUpOfMaterials(ProgressBarClashes progress_bar) 
        {
            m_selection1 = new List<ModelItem>();
            m_selection2 = new List<ModelItem>();
            m_recover_colors = new Dictionary<Autodesk.Navisworks.Api.Color, List<ModelItem>>();
        }

        static public void RecoverMaterials(ProgressBarClashes progress_bar) {
            try
            {
                // Clears every temporary colour and transparency override in the model, including
                // the grey set by AppointGreyColor and the red and green highlights.
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.TraceError("Recovering of materials exception :" + exc.ToString());
                 DorviLin.SLog.Write("Recovering of materials exception : {0}, stack: {1}", exc.Message, exc.StackTrace);
            }
        }

        public static void AppointGreyColor(ProgressBarClashes progress_bar){
            // Gives the whole model the grey, 0.9-transparent look, so that items highlighted
            // later stand out.
            progress_bar.MakeItEmpty("Apply clashing material");
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor((IEnumerable<ModelItem>)Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems, new Autodesk.Navisworks.Api.Color(0.8, 0.8, 0.8));
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency((IEnumerable<ModelItem>)Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems, 0.9);
        }

        /// <summary>
        /// Puts the last highlighted items back to the grey, mostly transparent look that
        /// AppointGreyColor gives the rest of the model. The fields are nulled even after a
        /// failure, so a second call does nothing.
        /// </summary>
        public static void RecoverGreyColor()
        {            
            try {
                if ( m_selection1 != null && m_selection1.Count > 0){
                     Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor((IEnumerable<ModelItem>)m_selection1, new Autodesk.Navisworks.Api.Color(0.800000011920929, 0.800000011920929, 0.800000011920929));         
                     Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency((IEnumerable<ModelItem>)m_selection1, 0.8999999761581421);
                }
            
                if ( m_selection2 != null && m_selection2.Count > 0) {
                     Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor((IEnumerable<ModelItem>)m_selection2, new Autodesk.Navisworks.Api.Color(0.800000011920929, 0.800000011920929, 0.800000011920929));         
                     Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency((IEnumerable<ModelItem>)m_selection2, 0.8999999761581421);
                }
            } catch (Exception exc) {
                System.Diagnostics.Trace.TraceError("Clash export RecoverGreyColor: " + exc.ToString());
                 DorviLin.SLog.Write("Clash export RecoverGreyColor : {0}, stack: {1}", exc.Message, exc.StackTrace);
            }
            m_selection1 = null;
            m_selection2 = null;
        }

        public static void Apply_CT_MaterialAttribute(List<Autodesk.Navisworks.Api.ModelItem> pathes1, List<Autodesk.Navisworks.Api.ModelItem> pathes2)
        {
            // Only one clash is highlighted at a time: the previous pair is returned to grey
            // before the new lists replace it.
            if ( m_selection1 != null && m_selection1.Count > 0)
            {
                 RecoverGreyColor();
            }

            // Copying the items into new lists keeps the highlight state apart from the caller's
            // lists, and lets RecoverGreyColor undo exactly these items later.
            m_selection1 = new List<ModelItem>();
            m_selection2 = new List<ModelItem>();

            foreach (var path in pathes1)
            {
                m_selection1.Add(path);
            }

            foreach (var path in pathes2)
            {
                m_selection2.Add(path);
            }

            // The first list is shown in red and the second in green, both fully opaque, so the
            // two sides of a clash can be told apart against the grey model.
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor((IEnumerable<ModelItem>)m_selection1, new Autodesk.Navisworks.Api.Color(1.0 , 0.0 , 0.0));         
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor((IEnumerable<ModelItem>)m_selection2, new Autodesk.Navisworks.Api.Color(0.0 , 1.0 , 0.0));

            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency((IEnumerable<ModelItem>)m_selection1, 0.0);
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency((IEnumerable<ModelItem>)m_selection2, 0.0); 
        }
    }
}
