/*
 * Acts as the Rhino plug-in entry point. On load it registers the WPF panel, creates a
 * RhinoToBeldelin, runs its startup and starts recording the file name of each document being
 * opened. On shutdown it unloads that object and detaches the document-open handler.
 */
using amazon.lib;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

using Color = System.Drawing.Color;

using vim;
using vimexp;

namespace Evvirel
{
    public class EvvirelExport5 : PlugIn
    {
        private RhinoToBeldelin rhinoToEvvirel;
        public EvvirelExport5()
        {
            Instance = this;
        }

        ///<summary>
        /// Gets the only instance of the EvvirelExport5 plug-in.
        ///</summary>
        public static EvvirelExport5 Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            var panelType = typeof(BeldelinPanelHost);
            Panels.RegisterPanel(this, panelType, "Beldelin", RhinoEvvirelExport5.ResourceRev.evvirel);
            rhinoToEvvirel = new RhinoToBeldelin();
            // Startup runs after the panel is registered, and before any document-open event can
            // reach OnBeginOpenDocumentEvent.
            rhinoToEvvirel.DoEvvirelPluginStartup();
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocumentEvent;
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            // The handler is detached only when OnLoad got far enough to create rhinoToEvvirel.
            if (rhinoToEvvirel != null)
            {
                rhinoToEvvirel.Unloading();
                RhinoDoc.BeginOpenDocument -= OnBeginOpenDocumentEvent;
            }
        }

        protected void OnBeginOpenDocumentEvent(object sender, DocumentOpenEventArgs args)
        {
            // The export button falls back to this name when the active document has no path yet.
            vimexpProject.m_file_opened = args.FileName;
        }
    }
}
