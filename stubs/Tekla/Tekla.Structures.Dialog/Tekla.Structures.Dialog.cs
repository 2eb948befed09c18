// Stand-in for the Tekla Structures API assembly Tekla.Structures.Dialog (no Tekla here): the base
// of a plug-in's Windows Forms dialog with its attribute binding extender, and the environment
// variables (advanced options) of the running Tekla.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Tekla.Structures.Dialog
{
    // Binds dialog controls to plug-in attributes by name.
    public class StructuresExtender
    {
        readonly Dictionary<object, string[]> names = new Dictionary<object, string[]>();

        string[] Of(object c) => names.TryGetValue(c, out var n) ? n : (names[c] = new string[3]);

        public void SetAttributeName(object control, string name) => Of(control)[0] = name;
        public void SetAttributeTypeName(object control, string name) => Of(control)[1] = name;
        public void SetBindPropertyName(object control, string name) => Of(control)[2] = name;
    }

    // Where Tekla is installed: here, the folder of the running program.
    public static class StructuresInstallation
    {
        public static string BinFolder => System.AppDomain.CurrentDomain.BaseDirectory;
    }

    public class PluginFormBase : Form
    {
        protected StructuresExtender structuresExtender = new StructuresExtender();
    }
}

namespace Tekla.Structures.Dialog.UIControls
{
    public static class EnvironmentVariables
    {
        // Advanced options of the environment, read as the host sets them.
        public static string GetEnvironmentVariable(string name)
        {
            string value = "";
            Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(name, ref value);
            return value;
        }
    }
}
