// Host example: what the native Vectorworks plug-in does with the bridge, and no more. Vectorworks
// itself is not here; its document is model.json (storeys, two objects, a view, a sheet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Evvirel;
using LitJson;

namespace VectorworksExample
{
    /// <summary>
    /// The native plug-in's side: creates the COM class Evvirel.VWBridge5 (by its CLSID), starts it,
    /// tells it the document, and streams the document when the bridge's export callback asks for it.
    /// </summary>
    public class NativePlugin
    {
        public static readonly Guid BridgeClsid = new Guid("7790E147-F3D2-4909-A4B5-3535D2F26505");

        public IVWBridge5 Bridge { get; private set; }
        public readonly JsonData Model;
        public readonly string DocumentPath;
        public readonly List<string> MarkerViews = new List<string>();
        public readonly List<string> ExportJobs = new List<string>();

        // Kept alive while the bridge holds them, as the native side keeps its function pointers.
        readonly ExportCallback exportCallback;
        readonly ITOnMarkerViewCallback markerViewCallback;
        readonly ProjectOriginCallback originCallback;

        public NativePlugin(string modelPath)
        {
            Model = JsonMapper.ToObject(File.ReadAllText(modelPath));
            DocumentPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(modelPath)), (string)Model["FILE"]);
            exportCallback = Stream;
            markerViewCallback = (json, useSections) => { MarkerViews.Add(json); Console.WriteLine("marker view ({0}): {1}", useSections ? "sections" : "no sections", json); };
            // the document's user origin, in mm
            originCallback = (ref double x, ref double y, ref double z, ref double angle) => { x = (double)Model["USER_ORIGIN"][0]; y = (double)Model["USER_ORIGIN"][1]; z = 0; angle = 0; };
        }

        /// <summary>
        /// Loads the bridge assembly and creates the class registered under the bridge's CLSID.
        /// </summary>
        public void Start()
        {
            var assembly = Assembly.Load("Evvirel.Vectorworks");
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }   // the WPF window's types don't load under Mono
            var type = types.Single(t => t != null && t.GUID == BridgeClsid);
            Bridge = (IVWBridge5)Activator.CreateInstance(type);
            Bridge.OnStartUp5(new JsonData { ["PROD_NAME"] = Model["PROD_NAME"], ["PROD_VER"] = Model["PROD_VER"] }.ToJson());
            Bridge.OnDocumentChanged(DocumentPath);
            Bridge.OnGetListOfViews(Model["VIEWS"].ToJson());
        }

        public void Export(bool isSelected = false) => Bridge.ShowExportDialog5(exportCallback, markerViewCallback, originCallback, isSelected);
        public void IssueTracker() => Bridge.OnIssueTracker(markerViewCallback);
        public void NewIssue() => Bridge.OnNewIssue(markerViewCallback, Model["NEW_ISSUE"].ToJson());

        /// <summary>
        /// The export callback: the bridge hands over the job; the document is streamed back.
        /// </summary>
        public void Stream(string jobJson)
        {
            ExportJobs.Add(jobJson);
            var job = JsonMapper.ToObject(jobJson);
            var objects = Model["OBJECTS"];
            Bridge.OnProgressBarInit(objects.Count);
            bool cancelled = false;
            if ((bool)job["IS3DEXPORT"])
            {
                Bridge.OnStories(Model["STORIES"].ToJson());
                foreach (JsonData obj in objects)
                {
                    if (obj.ContainsKey("MESH"))
                        cancelled |= Bridge.OnMesh(obj["MESH"].ToJson()) != 0;
                    else
                    {
                        Bridge.OnObjectBegin(obj["BEGIN"].ToJson());
                        foreach (JsonData mesh in obj["MESHES"])
                            cancelled |= Bridge.OnMesh(mesh.ToJson()) != 0;
                        Bridge.OnObjectEnd();
                    }
                    if (cancelled)
                        break;
                }
                Bridge.OnViewPoints(Model["VIEWPOINTS"].ToJson());
            }
            if ((bool)job["IS_SHEETS_EXPORT"] && !cancelled)
            {
                var sheets = new JsonData();
                sheets.SetJsonType(JsonType.Array);
                var wanted = new HashSet<string>(job["SHEETS"].Cast<JsonData>().Select(s => (string)s));
                foreach (JsonData sheet in Model["SHEETS"])
                {
                    if (!(bool)job["IS_ALL_SHEETS_EXPORT"] && !wanted.Contains((string)sheet["NAME"]))
                        continue;
                    string pdf = Path.Combine((string)job["PDF_PATH"], (string)sheet["NUMBER"] + ".pdf");
                    WritePdf(pdf, Mesh.Number(sheet["WIDTH"]), Mesh.Number(sheet["HEIGTH"]));
                    sheet["PATH"] = pdf;
                    sheet["IsSheetBindingOnly"] = (bool)job["IsSheetBindingOnly"];
                    sheets.Add(sheet);
                    cancelled |= Bridge.OnSheetProgress((string)sheet["NAME"]) != 0;
                }
                Bridge.OnSheets(new JsonData { ["SHEETS"] = sheets }.ToJson());
            }
            Bridge.OnFinish(cancelled);
        }

        /// <summary>
        /// A one-page PDF of the sheet's size (millimetres; the page box is in points).
        /// </summary>
        static void WritePdf(string path, double widthMm, double heightMm)
        {
            string box = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[0 0 {0:0.##} {1:0.##}]", widthMm * 2.834645, heightMm * 2.834645);
            File.WriteAllText(path, "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n" +
                "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
                "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox " + box + " >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
        }
    }

    static class Program
    {
        /// <summary>
        /// VectorworksExample.exe export|issues|newissue [model.json]: starts the bridge as Vectorworks
        /// does, then presses the button named on the command line.
        /// </summary>
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "export";
            string model = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json");
            var plugin = new NativePlugin(model);
            plugin.Start();
            Console.WriteLine("bridge started for {0}", plugin.DocumentPath);
            switch (command)
            {
                case "export": plugin.Export(); break;
                case "issues": plugin.IssueTracker(); break;
                case "newissue": plugin.NewIssue(); break;
                default:
                    Console.Error.WriteLine("commands: export, issues, newissue");
                    return 2;
            }
            Console.WriteLine("{0}: service connected: {1}", command, DorviLin.ServiceClient.Singleton.IsConnected);
            plugin.Bridge.OnShutdown();
            return DorviLin.ServiceClient.Singleton.IsConnected ? 0 : 4;
        }
    }
}
