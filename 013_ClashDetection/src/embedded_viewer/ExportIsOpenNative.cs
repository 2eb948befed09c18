/*
 * Export button module that passes the current document path and file name to
 * DocumentHelper.TryOpenFileViaCDETmp. Unlike the copy module, it uses the enabled flag exactly as
 * given, with no standalone check. The button's second input is true only while the path property
 * holds a non-empty string. Each press also records the statistic set through SetStat, if one was
 * set.
 */
using aux;
using vim;

namespace embedded_viewer
{
    public class ExportIsOpenNative : IExportModule
    {
        IGetEventedProperty<bool> isEnabled;
        IGetEventedProperty<string> pathProp;
        IGetEventedProperty<string> filenameWithExtension;
        EventedProperty<bool> hasDocumentPath;
        StatActionType? stat;

        public IconButtonConnection conection { get; private set; }

        public ExportIsOpenNative(IGetEventedProperty<bool> isEnabled, IGetEventedProperty<string> pathProp, IGetEventedProperty<string> filenameWithExtension)
        {
            this.pathProp = pathProp;
            this.isEnabled = isEnabled;
            this.filenameWithExtension = filenameWithExtension;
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
            pathProp.SetHandlerAndRefresh(HandlePathChanged);
        }

        void HandlePathChanged(string path)
        {
            hasDocumentPath.Value = !string.IsNullOrEmpty(path);
        }

        void HandleExport()
        {
            // Both values are read when the button is pressed, so later changes to either property
            // take effect without rewiring.
            DocumentHelper.TryOpenFileViaCDETmp(pathProp.Value, filenameWithExtension.Value);
            if (stat.HasValue)
            {
                Statistics.AddStat(stat.Value);
            }
        }
    }
}
