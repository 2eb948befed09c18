/*
 * Holds the bindable state of one item in the sheet tree and pushes check changes down through its
 * subtree. Setting IsChecked or IsVectorChecked on a node rewrites every descendant. A change to
 * IsChecked then calls the static NodeCheckedHandler once, for the node whose setter ran. The
 * static _inHandler flag stops changes made inside that handler from calling it again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace RevitToBeldelin.SheetWindow
{
    /// <summary>
    /// One item of the sheet tree (SheetNodeTemplate in SheetsWindow.xaml): a group with Children or a
    /// sheet (SheetId, SheetDocName). Its check box (IsChecked) checks or clears its subtree and is
    /// reported to NodeCheckedHandler; the "Vector" toggle is IsVectorChecked.
    /// </summary>
    public class SheetNode : INotifyPropertyChanged
    {
        public delegate void OnNodeCheckedHandler(SheetNode node);

        /// <summary>
        /// Shared by every node, so one handler serves the whole tree. When it is null, check
        /// changes still spread to children but nothing is reported.
        /// </summary>
        public static OnNodeCheckedHandler NodeCheckedHandler;

        /// <summary>
        /// Static rather than per node: while the handler runs, any node's IsChecked can still be
        /// set and still updates its subtree, but the handler is not entered a second time.
        /// </summary>
        private static bool _inHandler;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<SheetNode> Children { get; } = new ObservableCollection<SheetNode>();
        public List<SheetNode> Parent { get; } = new List<SheetNode>();
        public string Text { get; set; }
        public string SheetId { get; set; }
        public string SheetDocName { get; set; }

        private bool _isExpanded;
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; Notify(nameof(IsExpanded)); } }

        private Brush _borderBrush;
        public Brush BorderBrush { get => _borderBrush; set { _borderBrush = value; Notify(nameof(BorderBrush)); } }

        private bool? _isCheckEnabled = true;
        public bool? IsCheckEnabled { get => _isCheckEnabled; set { _isCheckEnabled = value; Notify(nameof(IsCheckEnabled)); } }

        private Visibility _checkVisibility = Visibility.Visible;
        public Visibility CheckVisibility { get => _checkVisibility; set { _checkVisibility = value; Notify(nameof(CheckVisibility)); } }

        private bool? _isVectorChecked = false;
        public bool? IsVectorChecked
        {
            get => _isVectorChecked;
            set
            {
                _isVectorChecked = value;
                Notify(nameof(IsVectorChecked));
                // A null value is passed down as well, so every descendant becomes null too; each
                // child repeats this for its own children.
                foreach (var child in Children)
                    child.IsVectorChecked = value;
            }
        }

        private bool? _isChecked = false;
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                Notify(nameof(IsChecked));
                // A null value leaves the children as they are; true or false is pushed to every
                // descendant through SetChecked.
                if (value.HasValue)
                    foreach (var child in Children)
                        child.SetChecked(value.Value);
                // Only the node whose setter ran is reported; descendants changed through
                // SetChecked never are.
                if (_inHandler || NodeCheckedHandler == null)
                    return;
                // The finally clears the flag even if the handler throws, so later changes are
                // still reported.
                _inHandler = true;
                try { NodeCheckedHandler(this); }
                finally { _inHandler = false; }
            }
        }

        /// <summary>
        /// Writes the field and notifies without going through the setter, so the handler is never
        /// called. For example, checking a group with two sheets raises PropertyChanged on all
        /// three nodes but calls NodeCheckedHandler once.
        /// </summary>
        private void SetChecked(bool value)
        {
            _isChecked = value;
            Notify(nameof(IsChecked));
            foreach (var child in Children)
                child.SetChecked(value);
        }

        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
