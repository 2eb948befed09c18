/*
 * A WPF tab asks the user how to place a model: use the model's own coordinates with a chosen
 * positioning type, or align it with a node picked from the scene hierarchies of the given cads.
 * Show builds the link list from every named node of those cads, fills the positioning combo box,
 * checks the radio button for the requested mode and then stores the callback. OK, Cancel and
 * window closing all go through ClearAndInvokeAnswer, which delivers the answer at most once per
 * Show. The search box filters the list Show built, so Show must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BribeRo.Positioning;
using BribeRo.Tabs.Overrides;
using vim;

namespace BribeRo.Tabs
{
    public partial class ModelPositioningTab : UserControl
    {
        /// <summary>
        /// Unfiltered list from the last Show; searching builds new filtered lists from it and
        /// leaves it unchanged.
        /// </summary>
        private List<LinkUI> links;

        /// <summary>
        /// Maps each LinkTab.Mode value to the member of the same name; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Mode ConvertMode(LinkTab.Mode mode)
        {
            return mode switch
            {
                LinkTab.Mode.None => Mode.None,
                LinkTab.Mode.AlignWithExistingModel => Mode.AlignWithExistingModel,
                LinkTab.Mode.UseThisModelsCoordinates => Mode.UseThisModelsCoordinates,
                _ => throw new ArgumentOutOfRangeException(nameof(mode), "Can't convert " + mode + " to ModelPositioningTab.Mode")
            };
        }

        public delegate void AnswerDelegate(
            // which mode was selected
            Mode selectedMode,
            // which positioning type was selected
            PositioningType positioning,
            // used for mode AlignWithExistingModel
            SearchProto.SelectionStorageItemLIIL liil);

        /// <summary>
        /// Set at the end of Show and cleared just before it is invoked, so a null value means no
        /// answer is pending.
        /// </summary>
        internal AnswerDelegate Answer;

        public enum Mode
        {
            /// <summary>
            /// Reported by Cancel, by window closing, and by OK when the scene option is checked
            /// but no link is selected.
            /// </summary>
            None,

            UseThisModelsCoordinates,

            /// Align the main project and the selected node from the link with the same values, leaving all other links in the same place.
            AlignWithExistingModel
        }

        /// <summary>
        /// Two entries are equal when both LIIL and Name match, and GetHashCode combines the same
        /// two values so hashing agrees with Equals; ToString supplies the text the list shows.
        /// </summary>
        public class LinkUI : IEquatable<LinkUI>
        {
            public SearchProto.SelectionStorageItemLIIL LIIL { get; set; }

            public string Name { get; set; }

            public bool Equals(LinkUI other)
            {
                if (other == null)
                    return false;

                if (ReferenceEquals(this, other))
                    return true;

                return LIIL.Equals(other.LIIL) && Name == other.Name;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (ReferenceEquals(this, obj))
                    return true;

                if (obj.GetType() != GetType())
                    return false;

                return Equals((LinkUI)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // The multiply by 397 spreads the LIIL hash before the XOR, and unchecked lets
                    // the product wrap instead of throwing on overflow.
                    return (LIIL.GetHashCode() * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                }
            }

            public override string ToString()
            {
                return Name;
            }
        }

        public readonly struct ShowArgs
        {
            public readonly Mode mode;
            public readonly PositioningType positioningType;
            public readonly IEnumerable<PositioningComboBoxItem> positioningItems;
            public readonly IEnumerable<ralveto.Project.Cad> cads;

            public ShowArgs(Mode mode, PositioningType positioningType, IEnumerable<PositioningComboBoxItem> positioningItems, IEnumerable<ralveto.Project.Cad> cads)
            {
                this.mode = mode;
                this.positioningType = positioningType;
                this.positioningItems = positioningItems;
                this.cads = cads;
            }
        }

        public ModelPositioningTab()
        {
            InitializeComponent();

            ResizableTabOverride.ApplyTo(this);

            LinksListView.Items.Clear();
        }

        internal void Show(ShowArgs args, AnswerDelegate answer)
        {
            links = GetLinks(args.cads);

            if (links.Any())
            {
                // With no named nodes in any cad, the whole scene selection block is collapsed
                // instead of showing an empty list.
                LinksListView.ItemsSource = links;
            }
            else
            {
                SelectSceneBlock.Visibility = Visibility.Collapsed;
            }

            PositioningComboBox.ItemsSource = args.positioningItems;
            PositioningComboBox.SelectedIndex = PositioningHelper.GetPositioningComboBoxItemIndex(args.positioningItems, args.positioningType);
            // The combo box is shown only when there are at least two positioning choices.
            PositioningComboBox.Visibility = PositioningComboBox.Items is { Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;

            // Only the two selectable modes are accepted; None throws here before Answer is
            // stored, so no callback is kept for that call.
            switch (args.mode)
            {
                case Mode.UseThisModelsCoordinates:
                    ModelCoordinatesRadioButton.IsChecked = true;
                    break;
                case Mode.AlignWithExistingModel:
                    SelectSceneRadioButton.IsChecked = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Answer = answer;
        }

        private List<LinkUI> GetLinks(IEnumerable<ralveto.Project.Cad> cads)
        {
            var linksList = new List<LinkUI>();
            foreach (var cad in cads)
            {
                // The scene hierarchy is loaded first so that link.root can be read below; cads
                // whose hierarchy has no children add nothing.
                cad.LoadSceneHierarchyImportOnly();
                if (cad.link?.root?.childs != null)
                {
                    // Every node from one cad shares this id, a hash of the document UUID with
                    // seed 0 cast to int.
                    int cadId = (int)vim.Hash.Int(((ralveto.Project.Document)cad).UUID, 0u);
                    cad.link.traverseNodes(node =>
                    {
                        string name = node.UserName ?? node.DisplayName;

                        // UserName wins over DisplayName; a node with neither, or with an empty
                        // name, is left out of the list.
                        if (string.IsNullOrEmpty(name))
                            return;

                        ulong sceneUniqueId = node.unique_id;
                        ulong evvirelId = node.EvvirelId;
                        // The low 32 bits of the EvvirelId become the instance part id; the full
                        // value is still kept as entity_id. For example, 0x0000000500000007 gives
                        // instance_cad_part_id 7.
                        ulong entityId = evvirelId & 0xFFFFFFFF;
                        LinkUI link = new()
                        {
                            LIIL =
                            new vim.SearchProto.SelectionStorageItemLIIL()
                            {
                                cad_id = cadId,
                                entity_id = (long)evvirelId,
                                instance_cad_part_id = (int)entityId,
                                sceneBindUniqueId = (long)sceneUniqueId,
                            },
                            Name = name
                        };

                        linksList.Add(link);
                    }, 99999);
                }
            }

            return linksList;
        }

        /// <summary>
        /// Starts from Mode.None, ModelToModelWithPosition and a default LIIL, and overwrites only
        /// the values that belong to the checked option: the positioning type for model
        /// coordinates, or the selected link's LIIL for scene alignment.
        /// </summary>
        private void GetParametersFromWindow(out Mode mode, out PositioningType positioning,
            out vim.SearchProto.SelectionStorageItemLIIL liil)
        {
            mode = Mode.None;
            positioning = PositioningType.ModelToModelWithPosition;
            liil = default;
            if (ModelCoordinatesRadioButton.IsChecked == true)
            {
                mode = Mode.UseThisModelsCoordinates;
                positioning = ((PositioningComboBoxItem)PositioningComboBox.SelectedItem).PositioningType;
            }
            else if (SelectSceneRadioButton.IsChecked == true)
            {
                if (LinksListView.SelectedItem is LinkUI link)
                {
                    mode = Mode.AlignWithExistingModel;
                    liil = link.LIIL;
                }
            }
        }

        private void SearchSceneTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            object prevSelectedItem = LinksListView.SelectedItem;
            string target = SearchSceneTextBox.Text.ToLowerInvariant();
            // Matching is a case-insensitive substring test, so empty search text keeps every
            // named link.
            List<LinkUI> linksFiltered = links.Where(link => link?.Name?.ToLowerInvariant().Contains(target) == true).ToList();
            LinksListView.ItemsSource = linksFiltered;

            if (prevSelectedItem is LinkUI prevSelectedLink)
            {
                int newIndex = linksFiltered.IndexOf(prevSelectedLink);
                // IndexOf uses LinkUI equality; when the previous selection is filtered out it
                // returns -1 and Math.Max turns that into 0, so the first remaining item is
                // selected. For example, a selection now at filtered index 2 stays selected at 2.
                LinksListView.SelectedIndex = Math.Max(0, newIndex);
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            GetParametersFromWindow(out Mode mode, out PositioningType positioning, out SearchProto.SelectionStorageItemLIIL liil);
            ClearAndInvokeAnswer(mode, positioning, liil);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel reports Mode.None with ModelToModelWithoutPosition and a default LIIL.
            ClearAndInvokeAnswer(
                Mode.None,
                PositioningType.ModelToModelWithoutPosition,
                default);
        }

        internal void OnWindowClosed()
        {
            // Gives the caller the same answer as Cancel; if OK or Cancel has already answered,
            // this does nothing.
            ClearAndInvokeAnswer(
                Mode.None,
                PositioningType.ModelToModelWithoutPosition,
                default);
        }

        private void ClearAndInvokeAnswer(Mode selectedMode, PositioningType positioning, vim.SearchProto.SelectionStorageItemLIIL liil)
        {
            if (Answer != null)
            {
                // Answer is copied and cleared before the call, so if the callback closes the
                // window and triggers OnWindowClosed, no second answer is sent.
                var tmp = Answer;
                Answer = null;
                tmp.Invoke(selectedMode, positioning, liil);
            }
        }

        private void ModelCoordinatesRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            // Keeps the two radio buttons opposite to each other when model coordinates is
            // checked.
            SelectSceneRadioButton.IsChecked = !ModelCoordinatesRadioButton.IsChecked;
        }

        private void SelectModelRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            ModelCoordinatesRadioButton.IsChecked = !SelectSceneRadioButton.IsChecked;
            // Switching to scene alignment also selects the first link, so OK has a LIIL to report
            // without an explicit click.
            LinksListView.SelectedIndex = 0;
        }
    }
}
