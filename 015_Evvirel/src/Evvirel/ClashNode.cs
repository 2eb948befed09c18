using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvirel
{
    /// <summary>
    /// One item of the clash dialog's search-set trees (ClashExportWindow): a folder of search sets, or a search set
    /// (Set). Path is the names from the root, which is how stored selections find the item again. This host's tree
    /// item, not the sheet tree's Node of Evvirel.PluginCommon (it holds a Navisworks selection set).
    /// </summary>
    public class Node : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Node(string name, string id)
        {
            Name = name;
            Id = id;
            Children = new ObservableCollection<Node>();
        }

        public string Name { get; set; }
        public string Id { get; private set; }
        public string TextBac { get; set; }
        public Autodesk.Navisworks.Api.SelectionSet Set { get; set; }
        public Node Parent { get; private set; }
        public ObservableCollection<Node> Children { get; private set; }
        public string Path => Parent == null ? Name : Parent.Path + "/" + Name;

        public void SetParent(Node parent)
        {
            Parent = parent;
            parent.Children.Add(this);
        }

        bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; Notify("IsExpanded"); }
        }

        bool? isChecked = false;
        public bool? IsChecked
        {
            get { return isChecked; }
            set { isChecked = value; Notify("IsChecked"); }
        }

        bool differsFromChildren;
        public bool DiffersFromChildren
        {
            get { return differsFromChildren; }
            set { differsFromChildren = value; Notify("DiffersFromChildren"); }
        }

        void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
