/*
 * Lets the user pair each CAD model that has no evvirel group with one of the evvirel link groups
 * not yet matched, or leave it as new. Show builds one shared list of combo choices: New first,
 * then the unmatched groups, labelled by path when their names repeat. It then creates one
 * UICadModelMergeItem per unmatched model. Each row's index-change handler writes the chosen group
 * straight into that row's CadGroup2EvvirelGroupItem, so the caller's objects change while the
 * user picks. OK logs the decisions and answers true, while Cancel and window closing answer
 * false; each path clears Answer first, so only one answer is sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using amazon.lib;
using DorviLin;
using BribeRo.Tabs.Overrides;
using ralveto;
using vim;

namespace BribeRo.Tabs
{
    public partial class MergeTab : UserControl
    {
        /// <summary>
        /// Show uses evvirelLinks and cadToEvvirelMap, so both lists must be non-null.
        /// </summary>
        public class ShowArgs
        {
            public List<EvvirelLinkItem.Group> evvirelLinks;
            /// <summary>
            /// Show reads and assigns evvirelGroup on these same objects; entries whose group is
            /// null are the ones offered.
            /// </summary>
            public List<CadGroup2EvvirelGroupItem> cadToEvvirelMap;
        }

        public delegate void AnswerDelegate(bool resMergeAccept);
        /// <summary>
        /// Null once an answer has been sent.
        /// </summary>
        internal AnswerDelegate Answer;

        /// <summary>
        /// Bound to merge_listview, with one row per CAD model without a group.
        /// </summary>
        readonly ObservableCollection<UICadModelMergeItem> merge_items = new ObservableCollection<UICadModelMergeItem>();

        public MergeTab()
        {
            InitializeComponent();

            SizeToContentTabOverride.ApplyTo(this, SizeToContent.WidthAndHeight);
            ResizableTabOverride.ApplyTo(this);
        }

        public void Show(ShowArgs args, AnswerDelegate answer)
        {
            var cadMergeItems = args.cadToEvvirelMap.Where(cad2rev => cad2rev.evvirelGroup == null).ToList();
            // Matching is by reference, so a group counts as matched only if some entry holds that
            // exact object.
            var evvirelLinksUnmatched = args.evvirelLinks.Where(item => args.cadToEvvirelMap.All(cad2rev => !ReferenceEquals(cad2rev.evvirelGroup, item))).ToList();

            var comboItems = new List<string>();
            // Combo index 0 is always New; index i > 0 maps to evvirelLinksUnmatched[i - 1].
            comboItems.Add(LocResources.Resources.New);
            // Group names that occur more than once; for example, two groups named "Level 1" are
            // each listed by the path of their first element, so the two entries can be told
            // apart.
            var duplicatedEvvirelNameSet = new HashSet<string>
                (
                evvirelLinksUnmatched
                .GroupBy(item => item.Name)
                .Where(grp => grp.Count() > 1)
                .Select(grp => grp.Key)
                );

            comboItems.AddRange(evvirelLinksUnmatched.Select(item => duplicatedEvvirelNameSet.Contains(item.Name) ? item.First().Path.ToPathString() : item.Name));
            this.Answer = answer;
            // Clears rows left from an earlier Show before new ones are added.
            this.merge_items.Clear();

            var duplicateCadNameSet = new HashSet<string>
                (
                cadMergeItems
                .GroupBy(item => item.CadModelShortName)
                .Where(grp => grp.Count() > 1)
                .Select(grp => grp.Key)
                );

            foreach (var cad2revItem in cadMergeItems)
            {
                // Each row starts at 0, New, which matches the null evvirelGroup it was selected
                // for.
                var index = 0;
                string cadModelName = cad2revItem.CadModelShortName;
                // Duplicated short names fall back to the full path name, as with the group names
                // above.
                string cadModelDescription = duplicateCadNameSet.Contains(cadModelName) ? cad2revItem.CadModelPathName : cadModelName;

                UICadModelMergeItem uiitem = new UICadModelMergeItem(cad2revItem, comboItems, index, cadModelDescription);

                uiitem.OnIndexChanged += (UICadModelMergeItem changedItem, int newIndex) => 
                {
                    // Combo index 3, for example, picks evvirelLinksUnmatched[2], because index 0
                    // is New.
                    if (newIndex > 0)
                    {
                        changedItem.Cad2EvvirelItem.evvirelGroup = evvirelLinksUnmatched[newIndex - 1];

                        // susbsitute original with currently selected, if any
                        var prevUiitem = this.merge_items.FirstOrDefault(item => !ReferenceEquals(item, changedItem) && item.Index == newIndex);
                        if (prevUiitem != null) // reset to default values the previously selected item
                            prevUiitem.Index = 0; //set back to new
                    }
                    else
                    {
                        // Choosing New takes the group off the mapping again.
                        changedItem.Cad2EvvirelItem.evvirelGroup = null;
                    }
                };

                this.merge_items.Add(uiitem);
            }

            this.merge_listview.ItemsSource = this.merge_items;
        }

        /// <summary>
        /// Writes one log line per row, using the path name when there is one and otherwise the
        /// short name.
        /// </summary>
        void DumpUserModelMergeDecision()
        {
            var logMsg = new System.Text.StringBuilder();
            logMsg.AppendLine("User model merge decision:");
            foreach (var item in merge_items)
            {
                string cadModelName = item.Cad2EvvirelItem.CadModelPathName ?? item.Cad2EvvirelItem.CadModelShortName;
                var grp = item.Cad2EvvirelItem.evvirelGroup;
                if(grp != null)
                {
                    string groupName = grp.Name;
                    logMsg.AppendLine($"Model \"{cadModelName}\" is assigned to evvirel link \"{groupName}\"");
                }
                else
                {
                    logMsg.AppendLine($"Model \"{cadModelName}\" is left as new evvirel link");
                }
            }

            Log.Write(logMsg.ToString());
        }

        void OkButton_OnClick(object sender, EventArgs e)
        {
            if (this.Answer != null)
            {
                var answer = this.Answer;
                this.Answer = null;
                // Logged before Clear, which empties the rows this method reads.
                this.DumpUserModelMergeDecision();
                this.merge_items.Clear(); // evict DataBinding
                answer(true);
            }
        }

        /// <summary>
        /// Group choices already made stay assigned on the caller's objects; only the answer is
        /// false.
        /// </summary>
        void CancelButton_OnClick(object sender, EventArgs e)
        {
            if (this.Answer != null)
            {
                var answer = this.Answer;
                this.Answer = null;
                this.merge_items.Clear(); // evict DataBinding
                answer(false);
            }
        }

        /// <summary>
        /// Closing the window counts as Cancel unless an answer was already given.
        /// </summary>
        internal void OnWindowClosed()
        {
            if (this.Answer != null)
            {
                var answer = this.Answer;
                this.Answer = null;
                this.merge_items.Clear(); // evict DataBinding
                answer(false);
            }
        }
    }
}
