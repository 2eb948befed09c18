/*
 * Forwards script-driven overlay requests to the application's ShareGUI, but only after checking
 * that ShareGUI exists and has Script Commands mode initialized; otherwise it logs and does
 * nothing.
 */
namespace TestComplete
{
    public static class ScriptCommands
    {
        private static bool EnvironmentIsValid()
        {
            // The && short-circuits, so the mode flag is never read from a null ShareGUI.
            bool result = BribeRo.App.ShareGUI != null 
                && BribeRo.App.ShareGUI.ScriptCommandsModeInitialized;
            if (!result)
            {
                DorviLin.SLog.Write("script_commands: Script Commands mode is not initialized");
            }
            return result;
        }

        public static void OverlaySheet(string sheetName, int viewportIndex)
        {
            if (!EnvironmentIsValid()) return;
            BribeRo.App.ShareGUI.OverlaySheet(sheetName, viewportIndex);
        }
    }
}
