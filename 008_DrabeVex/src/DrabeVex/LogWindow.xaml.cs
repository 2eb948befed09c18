/*
 * A window whose list shows the shared application log entries as they are added.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrabeVex
{
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
            Log.ItemsSource = App.log;
        }
    }
}
