/*
 * Export button module that copies the current document to a location chosen in a save-as dialog.
 * The button's enabled input combines the given flag with the standalone observer through
 * AllTrueProps. Its second input follows whether the path property holds a non-empty path. A press
 * opens the dialog using the current path and default name, then records the statistic if one was
 * set.
 */
using aux;
using vim;

namespace embedded_viewer
{
    public class ExportIsCopyModule : IExportModule
    {
        IGetEventedProperty<bool> isEnabled;
        IGetEventedProperty<string> pathProp;
        IGetEventedProperty<string> defaultFileName;
        EventedProperty<bool> hasDocumentPath;
        StatActionType? stat;

        public IconButtonConnection conection { get; private set; }

        public ExportIsCopyModule(IGetEventedProperty<bool> isEnabled, IGetEventedProperty<string> pathProp, IGetEventedProperty<string> defaultFileName)
        {
            this.pathProp = pathProp;
            this.isEnabled = new AllTrueProps(isEnabled, GlobalObservers.Is_Standalone);
            this.defaultFileName = defaultFileName;
            Init();
        }

        public void SetStat(StatActionType stat)
        {
            this.stat = stat;
        }

        void Init()
        {
            hasDocumentPath = new EventedProperty<bool>();
            conection = new IconButtonConnection(isEnabled, hasDocumentPath, HandleExport);
            // The handler is attached through SetHandlerAndRefresh, so hasDocumentPath is updated
            // from the path property whenever it changes.
            pathProp.SetHandlerAndRefresh(HandlePathChanged);
        }

        void HandlePathChanged(string path)
        {
            hasDocumentPath.Value = !string.IsNullOrEmpty(path);
        }

        void HandleExport()
        {
            aux.TypeHelper.ShowSaveAsDialogueAndCopy(pathProp.Value, defaultFileName.Value);
            // A statistic is recorded only after SetStat has been called; until then presses log
            // nothing.
            if (stat.HasValue)
            {
                Statistics.AddStat(stat.Value);
            }
        }
    }
}
