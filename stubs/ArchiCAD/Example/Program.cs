// Host example: what the native ArchiCAD add-on does with the bridge, and no more. ArchiCAD itself is
// not here; its document is model.json (levels, materials, a wall and a window with properties, a
// room, a viewpoint, a sheet tree).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Evvirel;
using LitJson;

namespace ArchiCADExample
{
    /// <summary>
    /// The native add-on's side: creates the COM class Evvirel.BridgeVIM5 (by its CLSID), starts it,
    /// tells it the document and its sheets, and pushes the document when the bridge's export
    /// callback asks for it.
    /// </summary>
    public class NativeAddOn
    {
        public static readonly Guid BridgeClsid = new Guid("0000E147-F2D2-4909-A4B8-3533D2F264D5");

        public IBridgeVIM5 Bridge { get; private set; }
        public readonly JsonData Model;
        public readonly string DocumentPath;
        public readonly string ModelFolder;
        public readonly List<string> MarkerViews = new List<string>();
        public readonly List<string> ExportJobs = new List<string>();
        public readonly List<string> OpenedSheets = new List<string>();
        public readonly List<string> Pushed = new List<string>();

        // Kept alive while the bridge holds them, as the native side keeps its function pointers.
        readonly ExportCallback exportCallback;
        readonly ITOnMarkerViewCallback markerViewCallback;
        readonly GetProjectLocationCallback locationCallback;
        readonly OpenSheetCallback openSheetCallback;
        readonly IsSheetOpenCallback isSheetOpenCallback;

        public NativeAddOn(string modelPath)
        {
            Model = JsonMapper.ToObject(File.ReadAllText(modelPath));
            ModelFolder = Path.GetDirectoryName(Path.GetFullPath(modelPath));
            DocumentPath = Path.Combine(ModelFolder, (string)Model["FILE"]);
            exportCallback = Push;
            markerViewCallback = (json, useSections) => { MarkerViews.Add(json); Console.WriteLine("marker view: {0}", json); };
            locationCallback = () => Model["LOCATION"].ToJson();
            openSheetCallback = guid => { OpenedSheets.Add(guid); return Model["PRINTS"].ContainsKey(guid) ? 0 : -2; };
            isSheetOpenCallback = Print;
        }

        /// <summary>
        /// Loads the bridge assembly and creates the class registered under the bridge's CLSID.
        /// </summary>
        public void Start()
        {
            var assembly = Assembly.Load("BridgeVIM5");
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }   // the WPF window's types don't load under Mono
            var type = types.Single(t => t != null && t.IsClass && t.GUID == BridgeClsid);
            Bridge = (IBridgeVIM5)Activator.CreateInstance(type);
            Bridge.OnStartUp(Model["START"].ToJson());
            Bridge.OnDocumentOpen(DocumentPath);
            Bridge.CreateSheetsArray(Model["SHEETS"].ToJson());
        }

        public void Export() => Bridge.ShowExportDialog(exportCallback, markerViewCallback, locationCallback, openSheetCallback, isSheetOpenCallback, DocumentPath);
        public void IssueTracker() => Bridge.BR_IssueTrackerStart(markerViewCallback, locationCallback);
        public void NewIssue() => Bridge.OnButtonNewIssue(Model["NEW_ISSUE"].ToJson(), markerViewCallback, locationCallback);

        static double[] Numbers(JsonData a) => a.Cast<JsonData>().Select(v => (double)v).ToArray();
        static string[] Texts(JsonData a) => a.Cast<JsonData>().Select(v => (string)v).ToArray();

        /// <summary>
        /// The export callback: the bridge hands over the job; the document is pushed back, element
        /// by element, with the host's progress bar. The bridge itself finishes the export.
        /// </summary>
        public void Push(string jobJson)
        {
            ExportJobs.Add(jobJson);
            var elements = Model["ELEMENTS"];
            if (elements.Count == 0)
            {
                Bridge.ProgressBar("Nothing to export", 0, 4);   // NOMESHES
                return;
            }
            Bridge.ProgressBar("Exporting", elements.Count, 0);   // START
            Bridge.ExportLevels(Model["LEVELS"].ToJson());
            foreach (JsonData t in Model["TEXTURES"])
                Bridge.ExportTexture(Path.Combine(ModelFolder, (string)t["file"]), (int)t["index"]);
            foreach (JsonData m in Model["MATERIALS"])
                Bridge.ExportMaterial((string)m["name"], Numbers(m["values"]), (int)m["index"]);
            foreach (JsonData e in elements)
            {
                if (Bridge.ProgressBar((string)e["props"][1], 0, 2) != 0)   // STEP; 1: cancelled
                    return;
                Bridge.CreateMeshPos(Numbers(e["transform"]));
                var surfaces = e["surfaces"].Cast<JsonData>().Select(v => (int)v).ToArray();
                Bridge.CreateMesh(Numbers(e["points"]), Numbers(e["uv"]), surfaces, Texts(e["props"]), 0, (int)e["hash"], (string)e["level"]);
                Pushed.Add((string)e["props"][1]);
            }
            if ((bool)JsonMapper.ToObject(jobJson)["isRoomExport"])
                foreach (JsonData r in Model["ROOMS"])
                    Bridge.CreateRoom(Numbers(r["transform"]), Texts(r["props"]));
            if ((bool)JsonMapper.ToObject(jobJson)["isViewpoints"])
                Bridge.CreateViewPoints(Numbers(Model["VIEWPOINTS"]["values"]), Texts(Model["VIEWPOINTS"]["names"]));
        }

        /// <summary>
        /// The sheet last opened is printed as a PDF into the folder the bridge names, and handed to
        /// the bridge (CreateSheet); 1: printed.
        /// </summary>
        public int Print(string json)
        {
            var sheet = Model["PRINTS"][OpenedSheets.Last()];
            string pdf = Path.Combine((string)JsonMapper.ToObject(json)["sheets_location"], (string)sheet["number"] + ".pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            sheet["pfd_path"] = pdf;
            Bridge.CreateSheet(sheet.ToJson());
            return 1;
        }
    }

    static class Program
    {
        /// <summary>
        /// ArchiCADExample.exe export|issues|newissue [model.json]: starts the bridge as ArchiCAD does,
        /// then presses the button named on the command line.
        /// </summary>
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "export";
            string model = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json");
            var addOn = new NativeAddOn(model);
            addOn.Start();
            Console.WriteLine("bridge started for {0}", addOn.DocumentPath);
            switch (command)
            {
                case "export": addOn.Export(); break;
                case "issues": addOn.IssueTracker(); break;
                case "newissue": addOn.NewIssue(); break;
                default:
                    Console.Error.WriteLine("commands: export, issues, newissue");
                    return 2;
            }
            Console.WriteLine("{0}: service connected: {1}", command, DorviLin.ServiceClient.Singleton.IsConnected);
            addOn.Bridge.OnShutdown();
            return DorviLin.ServiceClient.Singleton.IsConnected ? 0 : 4;
        }
    }
}
