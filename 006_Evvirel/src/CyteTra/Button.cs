/*
 * Base class for Inventor ribbon buttons. The constructor converts the optional icons to
 * IPictureDisp through AxHostConverter and registers a button definition with the Inventor
 * application's CommandManager. It then hooks the definition's OnExecute event to the abstract
 * handler that each subclass implements. All buttons share one Inventor application held in a
 * static field.
 */
using System.Drawing;
using Inventor;

namespace CyteTra
{
    abstract class Button
    {
        // Inventor application object.
        private static Inventor.Application m_inventorApplication;
        private ButtonDefinition m_buttonDefinition;
        /// <summary>
        /// Stored in a field so the attached handler delegate stays referenced for as long as the
        /// button does.
        /// </summary>
        private ButtonDefinitionSink_OnExecuteEventHandler ButtonDefinition_OnExecuteEventDelegate;

        /// <summary>
        /// Creates the button's definition in Inventor (icons cross as IPictureDisp) and routes its
        /// clicks to ButtonDefinition_OnExecute. InventorApplication must be set first.
        /// </summary>
        protected Button(string displayName, string internalName, CommandTypesEnum commandType,
                         string clientId, string description, string tooltip,
                         Image standardIcon, Image largeIcon, ButtonDisplayEnum buttonDisplayType)
        {
            // A null image is not converted, so null is passed to AddButtonDefinition for that
            // icon size.
            stdole.IPictureDisp standardIconIPictureDisp = standardIcon == null ? null : AxHostConverter.ImageToPictureDisp(standardIcon);
            stdole.IPictureDisp largeIconIPictureDisp = largeIcon == null ? null : AxHostConverter.ImageToPictureDisp(largeIcon);

            m_buttonDefinition = m_inventorApplication.CommandManager.ControlDefinitions.AddButtonDefinition(displayName,
                internalName, commandType, clientId, description, tooltip, standardIconIPictureDisp, largeIconIPictureDisp,
                buttonDisplayType);

            ButtonDefinition_OnExecuteEventDelegate = new ButtonDefinitionSink_OnExecuteEventHandler(ButtonDefinition_OnExecute);
            m_buttonDefinition.OnExecute += ButtonDefinition_OnExecuteEventDelegate;
        }

        /// <summary>
        /// Each subclass puts its click behavior here; the context map comes from Inventor's
        /// OnExecute event.
        /// </summary>
        protected abstract void ButtonDefinition_OnExecute(NameValueMap context);

        /// <summary>
        /// Each constructor reads this once, so a new value affects only buttons created
        /// afterwards.
        /// </summary>
        public static Inventor.Application InventorApplication
        {
            get { return m_inventorApplication; }
            set { m_inventorApplication = value; }
        }

        public ButtonDefinition ButtonDefinition
        {
            get { return m_buttonDefinition; }
        }
    }
}
