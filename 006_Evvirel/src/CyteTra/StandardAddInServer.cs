using System.Runtime.InteropServices;
using Inventor;
using amazon.lib;
using Evvirel;

namespace CyteTra
{
    /// <summary>
    /// This is the primary AddIn Server class that implements the ApplicationAddInServer interface
    /// that all Inventor AddIns are required to implement. The communication between Inventor and
    /// the AddIn is via the methods on this interface.
    /// </summary>
    [GuidAttribute("f409fa05-7b49-4c96-a10b-c389d58fb9df")]
    public class StandardAddInServer : ApplicationAddInServer
    {
        // Inventor application object.
        private Inventor.Application m_inventorApplication;
        private UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;
        private UserInterfaceEvents m_userInterfaceEvents;

        private ExportButton m_exportButton;

        /// <summary>
        /// Registry-style CLSID in braces, read from the GuidAttribute above, so both always match.
        /// </summary>
        private string addInCLSIDString
        {
            get
            {
                return "{" + ((GuidAttribute)
                    System.Attribute.GetCustomAttribute(typeof(StandardAddInServer), typeof(GuidAttribute))).Value + "}";
            }
        }

        public StandardAddInServer()
        {
        }

        #region ApplicationAddInServer Members

        /// <summary>
        /// Called by Inventor when it loads the add-in. Starts the exporter (logging, the master client
        /// and the service connection), follows document close and activation, creates the export
        /// button and puts it on the ribbons; on later ribbon resets the panel is added again. The
        /// button's icons (Properties.Resources) are not in the repository, so it has none.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            m_inventorApplication = addInSiteObject.Application;
            Button.InventorApplication = m_inventorApplication;

            InventorPlugin plugin = new InventorPlugin(addInSiteObject);
            m_inventorApplication.ApplicationEvents.OnCloseDocument += plugin.OnDocumentClose;
            m_inventorApplication.ApplicationEvents.OnActivateDocument += plugin.OnDocumentActivate;

            m_exportButton = new ExportButton("Export", "Autodesk:CyteTra:ExportButton", CommandTypesEnum.kNonShapeEditCmdType,
                addInCLSIDString, "Export the model to Beldelin", "Export to Beldelin", null, null,
                ButtonDisplayEnum.kAlwaysDisplayText);

            m_userInterfaceEvents = m_inventorApplication.UserInterfaceManager.UserInterfaceEvents;
            UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate = new UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(UserInterfaceEvents_OnResetRibbonInterface);
            m_userInterfaceEvents.OnResetRibbonInterface += UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;

            if (firstTime)
                UserInterfaceEvents_OnResetRibbonInterface(null);
        }

        /// <summary>
        /// Forcing a collection and waiting for finalizers releases the COM wrappers held for the
        /// application.
        /// </summary>
        public void Deactivate()
        {
            // Release references.
            m_inventorApplication = null;

            // In-turn try to release all the wrapper objects.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Nothing is dispatched here. Button clicks reach ButtonDefinition_OnExecute instead.
        /// </summary>
        public void ExecuteCommand(int commandID)
        {
        }

        public object Automation
        {
            // This property is provided to allow the AddIn to expose an API 
            // of its own to other programs. Typically, this  would be done by
            // implementing the AddIn's API interface in a class and returning 
            // that class object through this property.

            get
            {
                // No automation API is exposed to other programs.
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the panel on the Part, Drawing and Assembly ribbons in that order. An exception
        /// skips the remaining ribbons and is only logged.
        /// </summary>
        private void UserInterfaceEvents_OnResetRibbonInterface(NameValueMap context)
        {
            try
            {
                // handle this event to customize user interface changes associated with
                // switching between ribbons.
                Ribbons ribbons = m_inventorApplication.UserInterfaceManager.Ribbons;

                Ribbon ribbon;

                // Get the ribbon the command was placed in.
                ribbon = ribbons["Part"];
                AddTabToRibbon(ribbon);

                ribbon = ribbons["Drawing"];
                AddTabToRibbon(ribbon);

                ribbon = ribbons["Assembly"];
                AddTabToRibbon(ribbon);
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("OnResetRibbonInterface exception: ", e.ToString());
            }
        }

        /// <summary>
        /// Adds the panel to the Add-Ins tab. The button uses the large icon and is appended,
        /// because no target control is given.
        /// </summary>
        private void AddTabToRibbon(Ribbon ribbon)
        {
            // Add tab to ribbon
            RibbonPanel ribbonPanel = ribbon.RibbonTabs["id_AddInsTab"].RibbonPanels.Add("Beldelin", "Autodesk:CyteTra:RevRibbonPanel", addInCLSIDString, "", false);

            ribbonPanel.CommandControls.AddButton(m_exportButton.ButtonDefinition, true, true, "", false);
        }

        #endregion ApplicationAddInServer Members
    }
}
