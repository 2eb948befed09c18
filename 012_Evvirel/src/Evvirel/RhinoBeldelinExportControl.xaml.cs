/*
 * Code-behind for the WPF export panel. When the panel's visibility changes, it attaches or
 * detaches Rhino's selection event handlers. The export button first broadcasts the current
 * document name through RhinoToBeldelin. It then asks the service client's master to run the
 * export command.
 */
using RhinoWindows.Controls;

using System.Windows;
using System.Windows.Controls;

using System.Windows.Shapes;

using Rhino;
using Rhino.DocObjects;

using DorviLin;

using amazon.lib;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for RhinoBeldelinExportControl.xaml
    /// </summary>
    /// 
    public partial class RhinoBeldelinExportControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only ever set to false, in the constructor.
        /// </summary>
        public bool IsEventsEnabled { get; private set; }

        public RhinoBeldelinExportControl()
        {
            InitializeComponent();

            // by default all calculations and wpf events are disabled.
            IsEventsEnabled = false;

            this.IsVisibleChanged += OnPanelVisibleChanged;
        }

        private void OnPanelVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DebugWriteMethod();
            // NewValue is the new visibility, so showing the panel enables it and hiding it
            // disables it.
            EnablePanelEvents((bool)e.NewValue);
        }

        /// <summary>
        /// Handlers are attached or detached only when the requested state differs from IsEnabled,
        /// which keeps them from being added twice. IsEnabled is then set to the requested state in
        /// both cases.
        /// </summary>
        private void EnablePanelEvents(bool bEnable)
        {
            if (bEnable != this.IsEnabled)
            {
                if (bEnable)
                {
                    RhinoDoc.SelectObjects += OnSelectObjects;
                    RhinoDoc.DeselectObjects += OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
                }
                else
                {
                    RhinoDoc.SelectObjects -= OnSelectObjects;
                    RhinoDoc.DeselectObjects -= OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
                }
            }
            this.IsEnabled = bEnable;
        }

        /// <summary>
        /// The selection handlers only call DebugWriteMethod, which has an empty body.
        /// </summary>
        private void OnSelectObjects(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }
        private void OnDeselectObjects(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }
        private void OnDeselectAllObjects(object sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
        {
            DebugWriteMethod();
        }

        private void DebugWriteMethod()
        {
        }


        /// <summary>
        /// The name sent is the document path if it has one. Otherwise it is the name recorded when
        /// the file was opened, and failing both it is "unnamed". CmdExport is called even when
        /// there is no instance or no active document.
        /// </summary>
        private void ExportToEvvirelClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance != null && RhinoDoc.ActiveDoc != null)
            {
                var fileName = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path :
                    (!string.IsNullOrEmpty(vimexpProject.m_file_opened) ? vimexpProject.m_file_opened : "unnamed");
                Evvirel.MarkersApp.Instance.DocumentOpened(fileName);
            }
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdExport(null);
        }
    }
}
