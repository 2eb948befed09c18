using Inventor;

namespace CyteTra
{
    /// <summary>
    /// Base for ribbon buttons. The application object is static and shared by all buttons.
    /// </summary>
    abstract class Button
    {
        // Inventor application object.
        private static Inventor.Application m_inventorApplication;
        private ButtonDefinition m_buttonDefinition;
        private ButtonDefinitionSink_OnExecuteEventHandler ButtonDefinition_OnExecuteEventDelegate;

        /// <summary>
        /// Each subclass supplies its own click action.
        /// </summary>
        protected abstract void ButtonDefinition_OnExecute(NameValueMap context);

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
