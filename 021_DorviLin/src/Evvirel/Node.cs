using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace Evvirel
{
    /// <summary>
    /// One item of a sheet tree (local:Node in the SheetsWindow XAML): a group with Children or a leaf
    /// holding a Sheet. A click on the item's check box (whose Uid is Id, see CheckBoxId) checks or
    /// clears its whole subtree and reports the item through onNodeChecked.
    /// </summary>
    public class Node : INotifyPropertyChanged
    {
        public static Action<Node> onNodeChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public Node()
        {
            Id = Guid.NewGuid().ToString();
            Children = new ObservableCollection<Node>();
            Parent = new List<Node>();
        }

        public string Id { get; private set; }
        public string Text { get; set; }
        public vim.SSheet Sheet { get; set; }
        public int Hash { get; set; }
        public ObservableCollection<Node> Children { get; private set; }
        public List<Node> Parent { get; private set; }

        bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; Notify("IsExpanded"); }
        }

        Brush borderBrush;
        public Brush BorderBrush
        {
            get { return borderBrush; }
            set { borderBrush = value; Notify("BorderBrush"); }
        }

        bool? isChecked = false;
        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                Notify("IsChecked");
                // Only the item whose box was clicked passes its state down and reports the click.
                if (CheckBoxId.checkBoxId == Id)
                {
                    foreach (var child in Children)
                        child.SetChecked(value == true);
                    onNodeChecked?.Invoke(this);
                }
            }
        }

        public void SetChecked(bool value)
        {
            isChecked = value;
            Notify("IsChecked");
            foreach (var child in Children)
                child.SetChecked(value);
        }

        void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
