// New in the build: the sheet picker that TeklaPlugin.OnSheets shows (its XAML is SheetsWindow.xaml).
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    /// <summary>
    /// Lists the model's sheets with a check box each, those chosen before checked.
    /// </summary>
    public partial class SheetsWindow : Window
    {
        /// <summary>
        /// Set when the user goes back to the previous step.
        /// </summary>
        public bool prev = false;
        bool export;

        public SheetsWindow(SheetContainer sheets, List<string> selected)
        {
            InitializeComponent();
            AddSheets(sheets, selected);
            allSheets.IsChecked = Boxes.Any() && Boxes.All(b => b.IsChecked == true);
        }

        IEnumerable<CheckBox> Boxes => sheetList.Items.OfType<CheckBox>();

        void AddSheets(SheetContainer container, List<string> selected)
        {
            foreach (var sheet in container.m_sheets)
                sheetList.Items.Add(new CheckBox { Content = sheet.name, Tag = sheet, IsChecked = selected.Contains(sheet.guid) });
            foreach (var child in container.m_childs)
                AddSheets(child, selected);
        }

        /// <summary>
        /// The checked sheets when the user exported (none otherwise); isAll tells whether they are all.
        /// </summary>
        public List<vim.SSheet> GetSelectedSheets(ref bool isAll)
        {
            var chosen = export ? Boxes.Where(b => b.IsChecked == true).Select(b => (vim.SSheet)b.Tag).ToList() : new List<vim.SSheet>();
            isAll = chosen.Count > 0 && chosen.Count == Boxes.Count();
            return chosen;
        }

        void OnAllSheetsClick(object sender, RoutedEventArgs e)
        {
            foreach (var box in Boxes)
                box.IsChecked = allSheets.IsChecked;
        }

        void OnBackClick(object sender, RoutedEventArgs e)
        {
            prev = true;
            Close();
        }

        void OnExportClick(object sender, RoutedEventArgs e)
        {
            export = true;
            Close();
        }
    }
}
