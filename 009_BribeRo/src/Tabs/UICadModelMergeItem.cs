// New in the build: written from its caller (MergeTab) and MergeTab.xaml's bindings.
using System.Collections.Generic;
using System.ComponentModel;
using vim;

namespace BribeRo.Tabs
{
    /// <summary>
    /// One CAD model of the merge list: the link it goes to (Index into Items; 0 = new link).
    /// </summary>
    public class UICadModelMergeItem : INotifyPropertyChanged
    {
        public delegate void IndexChangedDelegate(UICadModelMergeItem item, int newIndex);
        public event IndexChangedDelegate OnIndexChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public CadGroup2EvvirelGroupItem Cad2EvvirelItem { get; }
        public List<string> Items { get; }
        public string Description { get; }

        int index;
        public int Index
        {
            get { return index; }
            set
            {
                if (index == value)
                    return;
                index = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Index)));
                OnIndexChanged?.Invoke(this, value);
            }
        }

        public UICadModelMergeItem(CadGroup2EvvirelGroupItem cad2EvvirelItem, List<string> items, int index, string description)
        {
            Cad2EvvirelItem = cad2EvvirelItem;
            Items = items;
            this.index = index;
            Description = description;
        }
    }
}
