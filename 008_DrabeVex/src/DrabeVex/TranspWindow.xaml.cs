/*
 * A window that only loads its layout defined in XAML; its code adds nothing beyond that
 * initialization.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.ServiceProcess;
using QuavoBex;


namespace DrabeVex
{
    public partial class TranspWindow : Window
    {
        public TranspWindow()
        {
            InitializeComponent();
        }

    }
}
